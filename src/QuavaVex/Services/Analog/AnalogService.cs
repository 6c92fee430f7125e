/*
 * Keeps a pedal's analog pin settings and mirrors each change to the device. Every setter first
 * updates the shared AnalogSettings copy. It then queues a command on the DAO's queue, so the
 * local value changes even if the later send fails. Failed sends are only reported to
 * ErrorInformer. GetCalibrationsAndDeadzonesWithAction works the other way round: it queues a read
 * and copies the device's reply back into the pin settings. pinNum must be a valid index into
 * AnalogPins.
 */
using System;
using System.Buffers.Binary;
using QuavaVex.Services.DAO;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices.DataObjects;
using QuavaVex.Utils;

namespace QuavaVex.Services.Analog
{
    public class AnalogService
    {
        /// <summary>
        /// Sub-command byte that both the request and the reply validation use for the calibrations
        /// and deadzones read.
        /// </summary>
        private const byte CalibrationsAndDeadzonesSubCommand = 0x0D;

        public readonly DeviceUsbCommunicator DAO;
        /// <summary>
        /// Shared pin settings that this service writes locally and refreshes from the device.
        /// </summary>
        protected readonly AnalogSettings deviceAnalogSettings;

        public AnalogService(DeviceUsbCommunicator dao, AnalogSettings analogSettings)
        {
            DAO = dao;
            deviceAnalogSettings = analogSettings;
        }

        /// <summary>
        /// Runs the exchange synchronously on whichever thread calls it. It returns true only when
        /// byte 0 of the reply is Success, and logs the result name and device name on any other
        /// value.
        /// </summary>
        private bool Send(byte[] package, string commandName)
        {
            var reply = DAO.SendDataWithReturn(package);
            if (reply[0] == (byte)CommunicationResult.Success)
                return true;

            ErrorInformer.AddErrorMessage($"{commandName} failed in device {DAO.Device.GetDeviceName()} with result: {(CommunicationResult)reply[0]}");
            return false;
        }

        /// <summary>
        /// Only enqueues the send; the outcome is reported by Send when the queue runs it.
        /// </summary>
        private void SendWithAction(byte[] package, string commandName)
        {
            DAO.AddToQueue(() => Send(package, commandName));
        }

        /// <summary>
        /// The local value is stored before the device confirms it, and it stays stored even if the
        /// queued send fails.
        /// </summary>
        public void SetDeadzoneMin(int pinNum, ushort value)
        {
            deviceAnalogSettings.AnalogPins[pinNum].DeadzoneMinPercent = value;
            SendWithAction(AnalogUtilPIC.CreateSetDeadzoneMinDataPackage(pinNum, value), nameof(SetDeadzoneMin));
        }

        public void SetDeadzoneMax(int pinNum, ushort value)
        {
            deviceAnalogSettings.AnalogPins[pinNum].DeadzoneMaxPercent = value;
            SendWithAction(AnalogUtilPIC.CreateSetDeadzoneMaxDataPackage(pinNum, value), nameof(SetDeadzoneMax));
        }

        public void SetCalibrationMin(int pinNum, ushort value)
        {
            deviceAnalogSettings.AnalogPins[pinNum].CalibrationMin = value;
            SendWithAction(AnalogUtilPIC.CreateSetCalibrationMinDataPackage(pinNum, value), nameof(SetCalibrationMin));
        }

        public void SetCalibrationMax(int pinNum, ushort value)
        {
            deviceAnalogSettings.AnalogPins[pinNum].CalibrationMax = value;
            SendWithAction(AnalogUtilPIC.CreateSetCalibrationMaxDataPackage(pinNum, value), nameof(SetCalibrationMax));
        }

        public void SetResponseCurveActiveState(int pinNum, bool active)
        {
            deviceAnalogSettings.AnalogPins[pinNum].ResponseCurveActive = active;
            SendWithAction(AnalogUtilPIC.CreateSetResponseCurveActiveStateDataPackage(pinNum, active), nameof(SetResponseCurveActiveState));
        }

        public void SetFullResponseCurveWithAction(int pinNum, ushort[] curve, bool sendToDevice)
        {
            // The array copy keeps later edits to the caller's array from changing the stored
            // curve or the points sent from the queue.
            var points = (ushort[])curve.Clone();
            deviceAnalogSettings.AnalogPins[pinNum].ResponseCurve = points;
            if (!sendToDevice)
                return;

            // The UI curve is 0..65535, the device stores each point as 0..100.
            DAO.AddToQueue(() =>
            {
                for (var i = 0; i < points.Length; i++)
                {
                    // Each point is rounded to the nearest percent. For example, 32768 becomes 50,
                    // 65535 becomes 100 and 0 stays 0.
                    var output = (int)Math.Round(points[i] * 100.0 / ushort.MaxValue);
                    // Sending stops at the first failed point. Points already sent stay on the
                    // device, while the local curve already holds every point.
                    if (!Send(AnalogUtilPIC.CreateSetResponseCurveValueDataPackage(pinNum, i, output), nameof(SetFullResponseCurveWithAction)))
                        return;
                }
            });
        }

        /// <summary>
        /// The read runs later on the DAO queue, so the pin settings update only after this method
        /// has returned.
        /// </summary>
        public void GetCalibrationsAndDeadzonesWithAction(int pinNum)
        {
            DAO.AddToQueue(() =>
            {
                // The reply must echo the sub-function, the sub-command and the pin number in
                // buffer bytes 2 to 4. Buffer byte 0 holds the result code in both communicators
                // shown.
                var reply = DAO.SendDataWithReturn(AnalogUtilPIC.CreateGetCalibrationsAndDeadzonesDataPackage(pinNum),
                    thread => thread.Buffer[2] == (byte)SubFunctionAnalog.GET_ANALOG_OPT && thread.Buffer[3] == CalibrationsAndDeadzonesSubCommand && thread.Buffer[4] == pinNum);
                if (reply[0] != (byte)CommunicationResult.Success)
                {
                    ErrorInformer.AddErrorMessage($"GetCalibrationsAndDeadzones failed in device {DAO.Device.GetDeviceName()} with result: {(CommunicationResult)reply[0]}");
                    return;
                }

                // Each reply value is a big-endian ushort: CalibrationMax at 5, CalibrationMin at
                // 7, DeadzoneMax at 9 and DeadzoneMin at 11. Byte 13 is a flag where any non-zero
                // value turns the response curve on.
                var pin = deviceAnalogSettings.AnalogPins[pinNum];
                pin.CalibrationMax = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(5));
                pin.CalibrationMin = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(7));
                pin.DeadzoneMaxPercent = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(9));
                pin.DeadzoneMinPercent = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(11));
                pin.ResponseCurveActive = reply[13] != 0;
            });
        }

        /// <summary>
        /// The callback goes onto the same DAO queue as the device commands.
        /// </summary>
        public void AddDummyCommandToQueue(Action callback)
        {
            DAO.AddToQueue(callback);
        }
    }
}
