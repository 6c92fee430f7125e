// Stands in for LibUsbDotNet's UsbRegDeviceList: a snapshot of registered USB devices.
using System;
using System.Collections;
using System.Collections.Generic;

namespace LibUsbDotNet.Main
{
    public class UsbRegDeviceList : IEnumerable<UsbRegistry>
    {
        private readonly List<UsbRegistry> _registries;

        internal UsbRegDeviceList(IEnumerable<UsbRegistry> registries)
        {
            _registries = new List<UsbRegistry>(registries);
        }

        public int Count
        {
            get { return _registries.Count; }
        }

        public UsbRegDeviceList FindAll(Predicate<UsbRegistry> match)
        {
            return new UsbRegDeviceList(_registries.FindAll(match));
        }

        public IEnumerator<UsbRegistry> GetEnumerator()
        {
            return _registries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
