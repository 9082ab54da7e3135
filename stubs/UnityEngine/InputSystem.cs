// Stand-in for Unity's Input System package: the context an action's callback receives.
namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public readonly struct CallbackContext
        {
            private readonly object value;

            /// <summary>The control's value: a Vector2, or 1 and 0 for a button.</summary>
            public CallbackContext(object value) => this.value = value;

            public T ReadValue<T>() where T : struct => (T)value;

            public bool ReadValueAsButton() => (float)value >= 0.5f;
        }
    }
}
