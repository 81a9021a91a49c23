// Stand-in for the parts of Unity's rendering and UI that are called: the kinds of graphics device
// and a UI graphic's colour.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; }
    }
}
