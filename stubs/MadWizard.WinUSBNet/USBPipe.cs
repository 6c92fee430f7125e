// Stands in for MadWizard.WinUSBNet's USBPipe and USBPipePolicy: bulk pipes of a stand-in WinUSB device.
using System;

namespace MadWizard.WinUSBNet
{
    public class USBPipe
    {
        private readonly USBDevice _device;
        private readonly bool _isIn;

        internal USBPipe(USBDevice device, bool isIn)
        {
            _device = device;
            _isIn = isIn;
        }

        public USBPipePolicy Policy { get; } = new USBPipePolicy();

        public int Read(byte[] buffer)
        {
            if (!_isIn)
            {
                throw new NotSupportedException("Cannot read from an OUT pipe");
            }

            return _device.Receive(buffer, Policy.PipeTransferTimeout);
        }

        public void Write(byte[] buffer)
        {
            if (_isIn)
            {
                throw new NotSupportedException("Cannot write to an IN pipe");
            }

            _device.Send(buffer);
        }
    }

    public class USBPipePolicy
    {
        // Milliseconds; 0 waits without limit, as in WinUSB.
        public int PipeTransferTimeout { get; set; }
    }
}
