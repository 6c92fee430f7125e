// Stands in for Unity's scene objects: UnityEngine.Object, GameObject and the built-in components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool destroyPending;
        internal bool destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        internal virtual bool IsDead => destroyed;

        internal virtual bool Gone => destroyPending || destroyed;

        public static void Destroy(Object obj)
        {
            if (obj)
            {
                Player.ScheduleDestroy(obj);
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            // Inactive GameObjects and their components are searched too, whereas Unity's
            // FindObjectOfType skips them unless includeInactive is passed.
            return Player.FindObjectOfType<T>();
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.IsDead;
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x);
            bool yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        public override bool Equals(object other)
        {
            return (other == null || other is Object) && this == (Object)other;
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        private Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            Player.Register(this);
        }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

        public Transform transform => _transform;

        public void SetActive(bool value)
        {
            if (_active == value)
            {
                return;
            }
            _active = value;
            UiRenderer.Write(this, "active", value);
            if (value)
            {
                // Only this object's own behaviours get Awake, and no OnEnable is sent; Unity also
                // wakes children that become active in the hierarchy.
                Player.AwakeComponents(this);
            }
            else
            {
                // Only coroutines owned on this object stop, and no OnDisable is sent; in Unity,
                // children that turn inactive in the hierarchy lose theirs too.
                Player.StopCoroutines(this);
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            lock (Player.SceneLock)
            {
                // Like Unity, a RectTransform replaces the plain Transform.
                if (component is Transform newTransform)
                {
                    if (_transform != null)
                    {
                        newTransform.positionValue = _transform.positionValue;
                        newTransform.parent = _transform.parent;
                        components.Remove(_transform);
                    }
                    _transform = newTransform;
                }
                components.Add(component);
            }
            // Awake follows activeSelf here, while Unity sends it only when the object is active
            // in the hierarchy.
            if (_active && component is MonoBehaviour behaviour)
            {
                Player.SendAwake(behaviour);
            }
            return component;
        }

        internal RectTransform EnsureRectTransform()
        {
            return _transform as RectTransform ?? AddComponent<RectTransform>();
        }

        public T GetComponent<T>()
        {
            lock (Player.SceneLock)
            {
                foreach (Component component in components)
                {
                    if (component is T match && !component.IsDead)
                    {
                        return match;
                    }
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            lock (Player.SceneLock)
            {
                foreach (Component component in components)
                {
                    if (component is T match && !component.IsDead)
                    {
                        found.Add(match);
                    }
                }
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal override bool IsDead => destroyed || gameObject.destroyed;

        internal override bool Gone => destroyPending || destroyed || gameObject.Gone;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag, so switching it sends no OnEnable or OnDisable, which Unity's
        /// Behaviour does.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Player.StartCoroutine(this, routine);
        }
    }

    public class Transform : Component
    {
        internal Vector3 positionValue;

        /// <summary>
        /// Only the link is stored: there is no child list and position is left as it is, whereas
        /// Unity's parent setter keeps the world position and updates the children.
        /// </summary>
        public Transform parent { get; set; }

        public Vector3 position
        {
            get => positionValue;
            set
            {
                if (positionValue.x == value.x && positionValue.y == value.y && positionValue.z == value.z)
                {
                    return;
                }
                positionValue = value;
                UiRenderer.Write(this, "position", value);
            }
        }
    }

    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin
        {
            get => _anchorMin;
            set
            {
                if (_anchorMin.x == value.x && _anchorMin.y == value.y)
                {
                    return;
                }
                _anchorMin = value;
                UiRenderer.Write(this, "anchorMin", value);
            }
        }

        public Vector2 anchorMax
        {
            get => _anchorMax;
            set
            {
                if (_anchorMax.x == value.x && _anchorMax.y == value.y)
                {
                    return;
                }
                _anchorMax = value;
                UiRenderer.Write(this, "anchorMax", value);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;
        private bool _interactable = true;

        public bool blocksRaycasts { get; set; } = true;

        public float alpha
        {
            get => _alpha;
            set
            {
                if (_alpha == value)
                {
                    return;
                }
                _alpha = value;
                UiRenderer.Write(this, "alpha", value);
            }
        }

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
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
