// Stands in for Unity's UnityEngine.EventSystems pointer interfaces.
namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}
