// Stands in for Unity's UnityEngine.Device.SystemInfo.
namespace UnityEngine.Device
{
    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Stand-in renderer (console)";
    }
}
