/// <summary>
/// Lists the kinds of device property change a DevicePropertyEventArgs reports.
/// </summary>
public enum DevicePropertyEventType
{
    ConnectionStatus,
    FirmwareVersion,
    DeviceOverrides,
    ClutchConnection,
    RGB,
    TouchInput
}
