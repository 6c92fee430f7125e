/*
 * Contract for services that fetch a device's info and status on request.
 */
namespace QuavaVex.Services
{
    public interface ICommunicationService
    {
        void GetDeviceInfoAndStatus();
    }
}
