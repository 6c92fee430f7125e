/*
 * Both members have the value 2, so casts and comparisons cannot tell them apart.
 */
namespace QuavaVex.Services.DAO
{
    public enum DeviceCollection : byte
    {
        General = 2,
        Analog = 2
    }
}
