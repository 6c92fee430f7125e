// Stands in for TextMesh Pro's text components (TMPro.TMP_Text, TextMeshProUGUI).
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Text : MonoBehaviour
    {
        private string _text = "";

        public string text
        {
            get => _text;
            set
            {
                if (_text == value)
                {
                    return;
                }
                _text = value;
                UiRenderer.Write(this, "text", value);
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
