// Stand-in for Unity's uGUI, UnityEvents and the EventSystem: widgets hold their values and fire their events as
// in Unity (SetValueWithoutNotify does not fire), RectTransform geometry follows anchors, size and pivot, and
// Graphics rebuild through OnPopulateMesh(VertexHelper) when dirty, keeping the vertices. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchoredPositionValue;
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        private float depth;

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 anchoredPosition { get => anchoredPositionValue; set => anchoredPositionValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }

        public Rect rect
        {
            get
            {
                Rect parentRect = ParentRect();
                float width = parentRect.width * (anchorMaxValue.x - anchorMinValue.x) + sizeDeltaValue.x;
                float height = parentRect.height * (anchorMaxValue.y - anchorMinValue.y) + sizeDeltaValue.y;
                return new Rect(-pivotValue.x * width, -pivotValue.y * height, width, height);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect local = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(local.xMin, local.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(local.xMin, local.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(local.xMax, local.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(local.xMax, local.yMin, 0f));
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 reference = AnchorReference();
            return new Vector3(reference.x + anchoredPositionValue.x, reference.y + anchoredPositionValue.y, depth);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 reference = AnchorReference();
            anchoredPositionValue = new Vector2(value.x - reference.x, value.y - reference.y);
            depth = value.z;
        }

        private Vector2 AnchorReference()
        {
            Rect parentRect = ParentRect();
            return new Vector2(
                parentRect.x + parentRect.width * Mathf.Lerp(anchorMinValue.x, anchorMaxValue.x, pivotValue.x),
                parentRect.y + parentRect.height * Mathf.Lerp(anchorMinValue.y, anchorMaxValue.y, pivotValue.y));
        }

        private Rect ParentRect() => parent is RectTransform parentRect ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Unlike Unity, this ignores cam and reads the screen point as a world point at the
        /// rectangle's depth, and it always returns true; Unity projects the point through the
        /// camera and returns false when that ray misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners() => listeners.Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        /// <summary>
        /// Invoke is internal here, so only these widgets can fire an event; in Unity it is public.
        /// </summary>
        internal void Invoke()
        {
            foreach (UnityAction listener in listeners.ToList())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        internal void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToList())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        /// <summary>Stand-in only: whether the pointer is over a UI object, set by whoever moves the pointer.</summary>
        public bool PointerOverUI { get; set; }

        public bool IsPointerOverGameObject() => PointerOverUI;
        /// <summary>
        /// The pointer id is ignored here, unlike Unity, which checks the given pointer.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => PointerOverUI;
    }

    public abstract class AbstractEventData
    {
        /// <summary>
        /// Use does nothing in this stub; in Unity it marks the event data as used.
        /// </summary>
        public virtual void Use()
        {
        }
    }

    public class BaseEventData : AbstractEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public int clickCount { get; set; }
        /// <summary>
        /// Nothing sets this here, so it is always null; in Unity it is the camera of the press
        /// raycast.
        /// </summary>
        public Camera pressEventCamera { get; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<Color32> colors = new List<Color32>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => positions.Count;

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            indices.Clear();
        }

        /// <summary>
        /// The uv0 argument is dropped in this stub, while Unity stores it with the vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            positions.Add(position);
            colors.Add(color);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        private static readonly List<Graphic> dirty = new List<Graphic>();
        private Color colorValue = Color.white;

        public virtual Color color
        {
            get => colorValue;
            // This marks the vertices dirty even when the color is unchanged; Unity does so only
            // when the color changes.
            set
            {
                colorValue = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>Stand-in only: the mesh built by the last rebuild; the canvas keeps one per graphic, so a clone gets its own.</summary>
        [field: NonSerialized]
        public VertexHelper Mesh { get; } = new VertexHelper();

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);

        public virtual void SetVerticesDirty()
        {
            if (!dirty.Contains(this))
            {
                dirty.Add(this);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetVerticesDirty();
        }

        /// <summary>
        /// The base here only clears, so a graphic that does not override it has an empty mesh;
        /// Unity's base builds a quad of four vertices and two triangles over the pixel-adjusted
        /// rect in the graphic's color.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }

        /// <summary>Stand-in only: rebuild the dirty graphics, as the canvas does before it renders.</summary>
        internal static void RebuildDirty()
        {
            foreach (Graphic graphic in dirty.ToList())
            {
                if (graphic != null && graphic.IsActive())
                {
                    dirty.Remove(graphic);
                    graphic.Mesh.Clear();
                    graphic.OnPopulateMesh(graphic.Mesh);
                }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        private string textValue = string.Empty;

        public virtual string text
        {
            get => textValue;
            // Setting the text marks nothing dirty in this stub; Unity dirties the vertices and
            // layout when the text changes.
            set => textValue = value ?? string.Empty;
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
    }

    public class Image : MaskableGraphic
    {
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }

        /// <summary>
        /// Every state is plain white here, unlike Unity's default, which shades the highlighted
        /// and pressed colors darker.
        /// </summary>
        internal static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        public virtual bool IsInteractable() => interactable && IsActive() && GroupsAllowInteraction();

        // As in Unity, a CanvasGroup on the widget or a parent that is not interactable makes it not interactable.
        private bool GroupsAllowInteraction()
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                if (node.GetComponent<CanvasGroup>() is CanvasGroup group && group.isActiveAndEnabled && !group.interactable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Pointer down and up do nothing in this stub; in Unity they change the selection state
        /// and tint the target graphic.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>
        /// The pressed button is not checked here; Unity clicks only on the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool isOnValue = true;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => isOnValue;
            set
            {
                if (isOnValue != value)
                {
                    isOnValue = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public void SetIsOnWithoutNotify(bool value) => isOnValue = value;

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsInteractable())
            {
                isOn = !isOn;
            }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float minValueField;
        private float maxValueField = 1f;
        private bool wholeNumbersField;
        private float valueField;

        public SliderEvent onValueChanged { get; } = new SliderEvent();

        public float minValue
        {
            get => minValueField;
            set
            {
                minValueField = value;
                Set(valueField, true);
            }
        }

        public float maxValue
        {
            get => maxValueField;
            set
            {
                maxValueField = value;
                Set(valueField, true);
            }
        }

        public bool wholeNumbers
        {
            get => wholeNumbersField;
            set
            {
                wholeNumbersField = value;
                Set(valueField, true);
            }
        }

        public virtual float value
        {
            get => wholeNumbersField ? Mathf.Round(valueField) : valueField;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            float clamped = Mathf.Clamp(input, minValueField, maxValueField);
            if (wholeNumbersField)
            {
                clamped = Mathf.Round(clamped);
            }

            if (valueField == clamped)
            {
                return;
            }

            valueField = clamped;
            if (sendCallback)
            {
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class Dropdown : Selectable, IPointerClickHandler
    {
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [Serializable]
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        private int valueField;

        public DropdownEvent onValueChanged { get; } = new DropdownEvent();
        public List<OptionData> options { get; } = new List<OptionData>();
        public Text captionText { get; set; }
        public Text itemText { get; }

        public int value
        {
            get => valueField;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        public void AddOptions(List<string> options)
        {
            this.options.AddRange(options.Select(o => new OptionData(o)));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            valueField = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null)
            {
                captionText.text = options.Count > 0 && valueField >= 0 && valueField < options.Count ? options[valueField].text : string.Empty;
            }
        }

        /// <summary>
        /// A click does nothing here; in Unity it opens the option list.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
        }

        private void Set(int input, bool sendCallback)
        {
            int clamped = Mathf.Clamp(input, 0, Math.Max(0, options.Count - 1));
            if (clamped == valueField)
            {
                return;
            }

            valueField = clamped;
            RefreshShownValue();
            if (sendCallback)
            {
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string textValue = string.Empty;

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public Text textComponent { get; set; }

        public string text
        {
            get => textValue;
            set
            {
                string next = value ?? string.Empty;
                if (next == textValue)
                {
                    return;
                }

                textValue = next;
                if (textComponent != null)
                {
                    textComponent.text = next;
                }

                onValueChanged.Invoke(next);
            }
        }
    }
}
