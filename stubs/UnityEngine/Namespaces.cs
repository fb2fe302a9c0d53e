// Stand-in for UnityEngine namespaces that the plug-in names in a using but takes no type from.
namespace UnityEngine.EventSystems { public sealed class EventSystem { } }
namespace UnityEngine.UI { public sealed class Graphic { } }
namespace UnityEngine.SceneManagement { public sealed class Scene { } }
