// Stand-in for Unity UI's event system (UnityEngine.EventSystems): UIBehaviour, and the EventSystem that sends pointer
// clicks to UI components (Button, Toggle) under the pointer the host sets.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public abstract class BaseInputModule : UIBehaviour { }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public GameObject pointerPress { get; set; }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    // Each frame: a left press over an object starts a click on the nearest object up its parents that handles clicks;
    // releasing over that same object sends it OnPointerClick, as Unity's EventSystem does. A scene needs one (active).
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        GameObject pressed;

        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }

        void Update()
        {
            if (current != this) return;
            if (Input.GetMouseButtonDown(0)) pressed = ClickTarget(Input.PointerObject);
            if (!Input.GetMouseButtonUp(0)) return;
            var target = pressed;
            pressed = null;
            if (target == null || target != ClickTarget(Input.PointerObject)) return;
            var data = new PointerEventData(this) { pointerPress = target };
            foreach (var h in target.GetComponents<IPointerClickHandler>())
                if (!(h is Behaviour b) || b.isActiveAndEnabled) h.OnPointerClick(data);
        }

        static GameObject ClickTarget(GameObject go)
        {
            for (var t = go != null && go.activeInHierarchy ? go.transform : null; t != null; t = t.parent)
                foreach (var h in t.gameObject.GetComponents<IPointerClickHandler>())
                    if (!(h is Behaviour b) || b.isActiveAndEnabled) return t.gameObject;
            return null;
        }
    }
}
