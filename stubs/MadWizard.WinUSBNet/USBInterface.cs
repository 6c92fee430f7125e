// Stands in for MadWizard.WinUSBNet's USBInterface and USBInterfaceCollection: a device's interfaces and their pipes.
namespace MadWizard.WinUSBNet
{
    public class USBInterface
    {
        internal USBInterface(USBPipe inPipe, USBPipe outPipe)
        {
            InPipe = inPipe;
            OutPipe = outPipe;
        }

        public USBPipe InPipe { get; }

        public USBPipe OutPipe { get; }
    }

    public class USBInterfaceCollection
    {
        private readonly USBInterface[] _interfaces;

        internal USBInterfaceCollection(params USBInterface[] interfaces)
        {
            _interfaces = interfaces;
        }

        public USBInterface this[int index]
        {
            get { return _interfaces[index]; }
        }
    }
}
