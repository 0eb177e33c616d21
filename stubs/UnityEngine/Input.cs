// Stand-in for Unity's Input System package: Mouse and Touchscreen hold the state that the player sets for a frame.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds pointer state that the player sets for each frame, read back through ReadValue.
    /// </summary>
    public abstract class InputControl<TValue>
    {
        internal TValue value;

        public TValue ReadValue() => value;
    }

    public class Pointer
    {
        public DeltaControl delta { get; } = new DeltaControl();
    }

    public class Mouse : Pointer
    {
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public DeltaControl scroll { get; } = new DeltaControl();

        /// <summary>
        /// Always present in this stub, whereas Unity's Mouse.current is null when no mouse is
        /// attached.
        /// </summary>
        public static Mouse current { get; private set; } = new Mouse();

        /// <summary>Stand-in only: the mouse state for the next frames (buttons held, movement and wheel this frame).</summary>
        public void SetState(bool left, bool right, bool middle, Vector2 movement, float wheel)
        {
            leftButton.value = left ? 1f : 0f;
            rightButton.value = right ? 1f : 0f;
            middleButton.value = middle ? 1f : 0f;
            delta.value = movement;
            scroll.value = new Vector2(0f, wheel);
        }
    }

    public class Touchscreen : Pointer
    {
        /// <summary>
        /// Two touches only, where Unity's Touchscreen offers ten.
        /// </summary>
        public ReadOnlyArray<TouchControl> touches { get; } = new ReadOnlyArray<TouchControl>(new[] { new TouchControl(), new TouchControl() });

        public static Touchscreen current { get; internal set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        public bool isPressed => value >= 0.5f;
    }

    public class TouchPressControl : ButtonControl
    {
    }

    public class DeltaControl : InputControl<Vector2>
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
    }

    public class IntegerControl : InputControl<int>
    {
    }

    public class TouchControl
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
        public DeltaControl delta { get; } = new DeltaControl();
        public IntegerControl touchId { get; } = new IntegerControl();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] array;

        internal ReadOnlyArray(TValue[] array)
        {
            this.array = array;
        }

        public TValue this[int index] => array[index];
    }
}
