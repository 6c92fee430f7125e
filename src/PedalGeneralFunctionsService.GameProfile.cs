/*
 * Sends the chosen game profile GUID to the pedal through the analog device collection. The
 * request is packed as a SetGameProfileIDPackage and sent with a blocking reply. The cached
 * pedal.currentProfileGuid changes only when the device answers Success. Any other result leaves
 * the cache unchanged and is logged with its CommunicationResult name.
 */
using System;
using QuavaVex.Services;
using QuavaVex.Services.Analog;
using QuavaVex.Services.DAO;
using QuavaVex.Utils;
using CommunicationResult = QuavaVex.Services.USBHandler.CommunicationResult;

public partial class PedalGeneralFunctionsService
{
    private void SetGameProfileID(Guid profileID)
    {
        var data = StructUtil.Serialize(new SetGameProfileIDPackage
        {
            DeviceCollection = (byte)DeviceCollection.Analog,
            SubFunctions = (byte)SubFunctionAnalog.SET_ANALOG_OPT,
            SetAnalogOptions = (byte)AnalogOptions.CurrentProfileID,
            ProfileId = profileID
        });

        // The call blocks until the communicator returns a reply, whose byte 0 holds the result
        // code.
        var returnData = deviceUsbCommunicator.SendDataWithReturn(data, DeviceCollection.Analog);

        if (returnData[0] == (byte)CommunicationResult.Success)
        {
            // Updating the cache only after confirmation keeps it in line with what the device
            // accepted.
            pedal.currentProfileGuid = profileID;
        }
        else
        {
            ErrorInformer.AddErrorMessage($"SetGameProfileID - communication was not successful. Result is {(CommunicationResult)returnData[0]}");
        }
    }
}
