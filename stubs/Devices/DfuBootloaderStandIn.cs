// Stands in for a device's DFU bootloader: stores the downloaded image and, on manifest, returns as the application device.
using System;

namespace Stubs.Devices
{
    public class DfuBootloaderStandIn : DfuStandInDevice
    {
        // The value of USBDeviceService.BootloaderInterfaceGuid.
        private static readonly Guid BootloaderInterfaceGuid = new Guid("5f1c2a8e-7b3d-4e61-9a0c-2d8f4b6e1c37");

        private readonly Func<UsbStandInDevice> _applicationDevice;

        public DfuBootloaderStandIn(string path, int vid, int pid, string manufacturer, string product,
            Func<UsbStandInDevice> applicationDevice)
            : base(path, vid, pid, BootloaderInterfaceGuid, manufacturer, product, product)
        {
            _applicationDevice = applicationDevice;
        }

        public byte[] Image { get; private set; }

        public ulong ImageAddress { get; private set; }

        protected internal override void StoreSegment(ulong address, byte[] data)
        {
            if (Image == null)
            {
                ImageAddress = address;
                Image = (byte[])data.Clone();
                return;
            }

            ulong start = Math.Min(ImageAddress, address);
            ulong end = Math.Max(ImageAddress + (ulong)Image.Length, address + (ulong)data.Length);
            var image = new byte[end - start];
            Image.CopyTo(image, (int)(ImageAddress - start));
            data.CopyTo(image, (int)(address - start));
            Image = image;
            ImageAddress = start;
        }

        protected internal override void Manifest()
        {
            Usb.Detach(this);
            UsbStandInDevice application = _applicationDevice?.Invoke();
            if (application != null)
            {
                Usb.Attach(application);
            }
        }
    }
}
