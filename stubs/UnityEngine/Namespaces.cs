// Stand-in for Unity namespaces that the game's files name in `using` lines but whose members they never call
// (Addressables, Rendering, VFX, Video, Profiling, PlayerLoop, Playables, Assertions): each holds its main type, empty.
namespace UnityEngine.AddressableAssets { public static class Addressables { } }
namespace UnityEngine.AddressableAssets.ResourceLocators { public interface IResourceLocator { } }
namespace UnityEngine.ResourceManagement.AsyncOperations { public struct AsyncOperationHandle { } }
namespace UnityEngine.Rendering { public class SortingGroup : Behaviour { public int sortingOrder { get; set; } } }
namespace UnityEngine.VFX { public class VisualEffect : Behaviour { } }
namespace UnityEngine.Video { public class VideoPlayer : Behaviour { } }
namespace UnityEngine.Profiling { public static class Profiler { } }
namespace UnityEngine.PlayerLoop { public struct Update { } }
namespace UnityEngine.Playables { public class PlayableDirector : Behaviour { } }
namespace UnityEngine.Assertions { public static class Assert { } }
