// Stands in for what Windows' SetupDi/HidD_GetAttributes calls report about one HID device.
public sealed class HidDeviceInfo
{
    public HidDeviceInfo(string devicePath, int vendorId, int productId)
    {
        DevicePath = devicePath;
        VendorId = vendorId;
        ProductId = productId;
    }

    public string DevicePath { get; }

    public int VendorId { get; }

    public int ProductId { get; }
}
