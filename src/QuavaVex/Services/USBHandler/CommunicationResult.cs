/*
 * Byte-sized outcome codes; callers compare reply byte 0 against these values.
 */
namespace QuavaVex.Services.USBHandler
{
    public enum CommunicationResult : byte
    {
        Failed = 0,
        Timeout = 1,
        Success = 2
    }
}
