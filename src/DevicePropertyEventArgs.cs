/*
 * Carries one device property change: which property changed, an index and a boxed value.
 */
using System;

public class DevicePropertyEventArgs : EventArgs
{
    public readonly DevicePropertyEventType property;
    /// <summary>
    /// MediatorPedalsMaster passes -1 here for connection-status events, which have no index.
    /// </summary>
    public readonly int index;
    public readonly object value;

    public DevicePropertyEventArgs(DevicePropertyEventType property, int index, object value)
    {
        this.property = property;
        this.index = index;
        this.value = value;
    }
}
