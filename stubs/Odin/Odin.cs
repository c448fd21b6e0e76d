// Stand-in for Odin Inspector (Sirenix.OdinInspector, Sirenix.Utilities). The game's files name both namespaces in `using`
// lines but call nothing from them (no Odin attribute, no Sirenix extension method), so each holds only a marker type
// that lets those lines compile. Add here what a call site comes to need: attributes that do nothing, extension methods
// that do what their names say.
namespace Sirenix.OdinInspector { internal static class NamespaceMarker { } }
namespace Sirenix.Utilities { internal static class NamespaceMarker { } }
