/*
 * Event payload that carries no data.
 */
using System;

namespace Race_Hub_Scripts.Events
{
    public class DeviceFirmwareUpdateStateChangedArgs : EventArgs
    {
    }
}
