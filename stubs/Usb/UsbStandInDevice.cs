// Stands in for a USB device on the stand-in bus (Stubs.Usb); base of the device stand-ins.
namespace Stubs
{
    public abstract class UsbStandInDevice
    {
        protected UsbStandInDevice(string path, int vid, int pid)
        {
            Path = path;
            Vid = vid;
            Pid = pid;
        }

        public string Path { get; }

        public int Vid { get; }

        public int Pid { get; }

        public bool IsAttached { get; internal set; }

        protected internal virtual void OnDetached()
        {
        }
    }
}
