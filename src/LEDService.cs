/*
 * Drives the LEDs of a pedal device over a HID communicator. Each public method wraps its work in
 * a local action and hands it to the communicator, so the USB traffic runs when the communicator
 * runs that action. SetRGB and GetRGB read or write one RGB value and do nothing when the actual
 * mechanical layout has no LEDs. SetAllLedsWithAction copies the mediator's colour buffer into
 * device.Leds, then streams the colours to the device in 64-byte packets. It clears the buffer's
 * isBeingTransmitted flag when it is done.
 */
using System;
using System.Drawing;
using Mediators.LedRendering;
using QuavaVex.Services;
using QuavaVex.Services.Analog;
using QuavaVex.Services.DAO;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.Utils;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds;

public class LEDService
{
    private readonly DeviceUsbCommunicatorHidV2 DAO;
    private SimSportsPedal device;

    /// <summary>
    /// Every later send goes through this communicator, so the order of the actions follows the
    /// order in which they were queued.
    /// </summary>
    public LEDService(DeviceUsbCommunicatorHidV2 dao, SimSportsPedal device)
    {
        DAO = dao;
        this.device = device;
    }

    /// <summary>
    /// onlySaveRGB is sent as a 1/0 flag inside the package. compensateColor decides whether the
    /// colour first passes through the LED colour correction.
    /// </summary>
    public void SetRGB(System.Drawing.Color color, bool compensateColor = true, bool onlySaveRGB = false)
    {
        void Action()
        {
            if (device.ActualMechLayout.LedLayout == PedalLedLayoutType.LedLayoutNone)
            {
                return;
            }

            // The colour is round-tripped through a Unity Color so the LED correction can be
            // applied. The corrected value is what gets sent, compared and stored.
            if (compensateColor)
            {
                var unityColor = ConverterUtil.ConvertSystemColorToUnityColor(color);
                unityColor = ColorUnityColorToLEDConversionUtil.GetLEDColor(unityColor);
                color = ConverterUtil.ConvertUnityColorToSystemColor(unityColor);
            }

            var result = DAO.SendDataWithReturn(LEDUtilPIC.CreateSetRGBDataPackage(color, onlySaveRGB ? 1 : 0));
            // Reply bytes 2, 3 and 4 are read as the echoed R, G and B.
            var returnColor = System.Drawing.Color.FromArgb(result[2], result[3], result[4]);
            // Compared by R, G and B alone, as the reply carries no alpha and no colour name.
            if (!returnColor.Equals(System.Drawing.Color.FromArgb(color.R, color.G, color.B)))
            {
                ErrorInformer.AddErrorMessage(string.Format("Set RGB failed - pedals returned {0} instead of {1}", returnColor, color));
                return;
            }
            // device.RGB changes only after the device has echoed the same RGB back.
            device.RGB = color;
        }

        DAO.AddToQueue(Action);
    }

    public void GetRGB()
    {
        void Action()
        {
            if (device.ActualMechLayout.LedLayout == PedalLedLayoutType.LedLayoutNone)
            {
                return;
            }

            var result = DAO.SendDataWithReturn(LEDUtilPIC.CreateGetRGBBrightnessDataPackage());
            // Reply bytes 2 to 4 are taken as R, G and B. The status byte is not looked at here.
            device.RGB = System.Drawing.Color.FromArgb(result[2], result[3], result[4]);
        }

        DAO.AddToQueue(Action);
    }

    /// <summary>
    /// When true, the work goes through SendAllLeds. When false, it joins the ordinary action queue
    /// like the other commands.
    /// </summary>
    public void SetAllLedsWithAction(bool useReplacementQueue = true)
    {
        void Action()
        {
            SetArgbColorsSequential();
        }

        if (useReplacementQueue)
        {
            DAO.SendAllLeds(Action);
        }
        else
        {
            DAO.AddToQueue(Action);
        }
    }

    private void SetArgbColorsSequential()
    {
        var numberOfLeds = device.Leds.Count;
        int runningCount = 0;

        // A single buffer is reused for every packet, with a fixed two-byte header. In a shorter
        // final packet, the bytes after its last LED keep the previous packet's values.
        var buffer = new byte[64];
        buffer[0] = 0x02;
        buffer[1] = 0x14;          
        LedColorBuffer bufferData = LedMediatorPedals.GetBufferForTransmission();

        var uiLedBuffer = bufferData.GetBuffer();
        // device.Leds is overwritten index by index from the mediator buffer, so it must hold at
        // least that many entries.
        for (var j = 0; j < uiLedBuffer.Count; j++)
        {
            device.Leds[j] = uiLedBuffer[j];
        }

        while (runningCount < numberOfLeds)
        {
            var remainingCount = numberOfLeds - runningCount;
            // At most 19 LEDs fit, since 5 header bytes plus 19 × 3 colour bytes is 62 of the 64.
            // For example, 45 LEDs go out as 19, 19 and 7, at offsets 0, 19 and 38.
            var numLedsInCurrentMsg = remainingCount >= 19 ? 19 : remainingCount;

            // number of leds in current message
            buffer[2] = (byte)(numLedsInCurrentMsg & 0xFF);
            // offset first led in current message
            buffer[3] = (byte)(runningCount >> 8);
            // The offset is written high byte first. For example, offset 300 becomes 0x01 then
            // 0x2C.
            buffer[4] = (byte)(runningCount & 0xFF);

            for (var x = 0; x < numLedsInCurrentMsg; x++)
            {
                // The LED at index x+runningCount gets the same LED colour correction as SetRGB.
                // Its bytes land at 5+3x, 6+3x and 7+3x.
                var systemColor = ConverterUtil.ConvertUnityColorToSystemColor(ColorUnityColorToLEDConversionUtil.GetLEDColor(device.Leds[x+runningCount].Color));
                buffer[5 + x * 3] = systemColor.R;
                buffer[6 + x * 3] = systemColor.G;
                buffer[7 + x * 3] = systemColor.B;
            }

            // No reply is read. A failed send stops the loop, so later LEDs are not sent.
            var success = DAO.SendDataNoRead(buffer);
            if (!success)
            {
                ErrorInformer.AddMessageWithTrace("Pedal LED colors were not set successfully - breaking..", Environment.StackTrace);
                bufferData.isBeingTransmitted = false;
                break;
            }
            
            runningCount += numLedsInCurrentMsg;
        }
        
        // This is reached after both a full run and the break, so the flag is always cleared.
        bufferData.isBeingTransmitted = false;
    }
}
