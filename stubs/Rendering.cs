// Stands in for Unity's graphics device types: Null, as under -nographics, and one real device.
namespace UnityEngine.Rendering;

public enum GraphicsDeviceType
{
    Null,
    Vulkan
}
