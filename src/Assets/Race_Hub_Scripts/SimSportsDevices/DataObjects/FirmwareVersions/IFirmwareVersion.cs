/*
 * Describes a firmware version by its update state and a string for display.
 */
using QuavaVex.Services.SoftwareUpdate;

namespace Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions
{
    public interface IFirmwareVersion
    {
        UpdateState UpdateState { get; }
        string PresentableString { get; }
    }
}
