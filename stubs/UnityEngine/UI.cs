// Stand-in for Unity's uGUI package: the slider and the event system.
namespace UnityEngine.UI
{
    public class Slider : Component
    {
        public float value { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public EventSystem() => current = this;

        public static EventSystem current { get; private set; }

        /// <summary>The object that keyboard input goes to.</summary>
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
