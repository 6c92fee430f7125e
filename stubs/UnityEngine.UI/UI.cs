// Stands in for Unity's UnityEngine.UI controls (Selectable, Button, Slider, Toggle, Image).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        private bool _interactable = true;

        public bool interactable
        {
            get => _interactable;
            set
            {
                if (_interactable == value)
                {
                    return;
                }
                _interactable = value;
                UiRenderer.Write(this, "interactable", value);
            }
        }

        // Its own flag and every enabled canvas group on it or above it.
        public bool IsInteractable()
        {
            // Every level counts here, since there is no ignoreParentGroups; in Unity a group with
            // it set ends the walk upward.
            for (Transform level = transform; level != null; level = level.parent)
            {
                foreach (CanvasGroup group in level.gameObject.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable)
                    {
                        return false;
                    }
                }
            }
            return interactable;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void Click()
        {
            if (gameObject.activeInHierarchy && IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float _value;

        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool notify)
        {
            // The range is always 0 to 1, so 1.5 becomes 1; Unity's Slider clamps to minValue and
            // maxValue instead.
            float clamped = Mathf.Clamp(input, 0f, 1f);
            if (clamped == _value)
            {
                return;
            }
            _value = clamped;
            UiRenderer.Write(this, "value", clamped);
            if (notify)
            {
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool _isOn;

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        private void Set(bool value, bool notify)
        {
            if (_isOn == value)
            {
                return;
            }
            _isOn = value;
            UiRenderer.Write(this, "isOn", value);
            if (notify)
            {
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// The RectTransform is added on first use here; in Unity an Image's GameObject already has
        /// one.
        /// </summary>
        public RectTransform rectTransform => gameObject.EnsureRectTransform();
    }
}
