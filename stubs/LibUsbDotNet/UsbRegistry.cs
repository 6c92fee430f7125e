// Stands in for LibUsbDotNet's UsbRegistry: one registered USB device, here a DFU stand-in on Stubs.Usb.
using Stubs;

namespace LibUsbDotNet.Main
{
    public abstract class UsbRegistry
    {
        public abstract int Vid { get; }

        public abstract int Pid { get; }

        internal abstract DfuStandInDevice Device { get; }
    }

    internal sealed class StandInUsbRegistry : UsbRegistry
    {
        private readonly DfuStandInDevice _device;

        public StandInUsbRegistry(DfuStandInDevice device)
        {
            _device = device;
        }

        public override int Vid
        {
            get { return _device.Vid; }
        }

        public override int Pid
        {
            get { return _device.Pid; }
        }

        internal override DfuStandInDevice Device
        {
            get { return _device; }
        }
    }
}
