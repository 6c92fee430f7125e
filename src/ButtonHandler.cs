/*
 * A Unity component that switches its serialized Button's interactivity on or off.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonHandler : MonoBehaviour
{
    [SerializeField] private Button button;

    public void SetInteractable(bool state)
    {
        button.interactable = state;
    }
}
