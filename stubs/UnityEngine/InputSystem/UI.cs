// Stand-in for Unity's Input System package (UnityEngine.InputSystem.UI): the module that feeds pointer input to the UI's EventSystem.
namespace UnityEngine.InputSystem.UI
{
    // The EventSystem stand-in reads the pointer itself; this component marks the object as Unity's scenes do.
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}
