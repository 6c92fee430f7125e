// Stands in for MadWizard.WinUSBNet's USBDeviceDescriptor: the descriptor strings of a device.
namespace MadWizard.WinUSBNet
{
    public class USBDeviceDescriptor
    {
        internal USBDeviceDescriptor(string product, string manufacturer)
        {
            Product = product;
            Manufacturer = manufacturer;
        }

        public string Product { get; }

        public string Manufacturer { get; }
    }
}
