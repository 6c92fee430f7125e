// Stands in for the pedal set (HID 0x2433:0xF100): answers the project's pedal commands from its own state.
using System;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Stubs.Devices
{
    public class PedalStandIn : HidStandInDevice
    {
        public const int Pins = 3;
        public const int CurvePoints = 11;

        // Raw sensor reading at rest and fully pressed; the factory calibration spans exactly this range.
        public const ushort SensorRest = 4000;
        public const ushort SensorFull = 60000;

        private const byte NotOverridden = 0xFF;

        private readonly ushort[] _raw = new ushort[Pins];
        private readonly ushort[] _rawSeenMin = new ushort[Pins];
        private readonly ushort[] _rawSeenMax = new ushort[Pins];

        public PedalStandIn(string path = "hid#vid_2433&pid_f100#pedals") : base(path, 0x2433, 0xF100)
        {
            Array.Fill(Flash, (byte)0xFF);
            Array.Fill(Leds, Color.FromArgb(0, 0, 0));
            for (int pin = 0; pin < Pins; pin++)
            {
                Press(pin, 0);
            }

            SetDefaults();
        }

        public bool DateFirmware { get; set; }
        public string FirmwareDate { get; set; } = "Aug 25 202112:00:00";
        public byte FirmwareMajor { get; set; } = 1;
        public byte FirmwareMinor { get; set; } = 2;
        public ushort FirmwareBuild { get; set; }
        public byte BootloaderMajor { get; set; } = 1;
        public byte BootloaderMinor { get; set; }

        // Reboots into the old STM bootloader (0x0483:0xDF11) instead of the own one (0x2433:0xB100).
        public bool LegacyBootloader { get; set; }
        public DfuBootloaderStandIn Bootloader { get; private set; }

        public string Serial { get; set; } = "PD00000001";
        public byte HardwareId { get; set; } = 1;
        public int SavedCount { get; private set; }

        public byte BrakeVariant { get; set; }
        public byte ThrottleVariant { get; set; }
        public byte ClutchVariant { get; set; }
        public byte LedLayout { get; set; } = 1;
        public byte LedCount { get; set; } = 45;
        public byte[] Overrides { get; } = new byte[4];

        public byte CalibrationMode { get; set; }
        public bool CalibrationInProgress { get; set; }
        public ushort[] CalibrationMin { get; } = new ushort[Pins];
        public ushort[] CalibrationMax { get; } = new ushort[Pins];
        public ushort[] DeadzoneMin { get; } = new ushort[Pins];
        public ushort[] DeadzoneMax { get; } = new ushort[Pins];
        public bool[] CurveActive { get; } = new bool[Pins];
        public byte[][] Curve { get; } = Enumerable.Range(0, Pins).Select(_ => new byte[CurvePoints]).ToArray();
        public byte[] Positions { get; } = { 1, 1, 1 };

        public bool Abs { get; set; }
        public Guid ProfileId { get; set; }
        public Color Rgb { get; set; }
        public byte Brightness { get; set; } = 255;
        public Color[] Leds { get; } = new Color[45];
        public int LedReports { get; private set; }
        public bool ClutchConnected { get; set; } = true;
        public byte[] Flash { get; } = new byte[0x10000];

        // Moves a pedal to a share of its travel (0 = rest, 1 = fully pressed).
        public void Press(int pin, double fraction)
        {
            ushort raw = (ushort)Math.Round(SensorRest + Math.Clamp(fraction, 0, 1) * (SensorFull - SensorRest));
            _raw[pin] = raw;
            _rawSeenMin[pin] = _rawSeenMin[pin] == 0 ? raw : Math.Min(_rawSeenMin[pin], raw);
            _rawSeenMax[pin] = Math.Max(_rawSeenMax[pin], raw);
        }

        // Reboots into the bootloader: the own one, or the old STM one, which once given the second stage boots as the own one.
        public void EnterBootloader()
        {
            Bootloader = new DfuBootloaderStandIn(Path + "#dfu", 0x2433, 0xB100, "Calvelin SimSports", "Invicta Pedals - DFU", () => this);
            if (LegacyBootloader)
            {
                DfuBootloaderStandIn secondStage = Bootloader;
                Bootloader = new DfuBootloaderStandIn(Path + "#stm", 0x0483, 0xDF11, "Calvelin SimSports", "Pedals - DFU", () =>
                {
                    LegacyBootloader = false;
                    return Bootloader = secondStage;
                });
            }

            Restart(Bootloader);
        }

        // raw, filtered, calibrated, deadzone, responseCurve, gamepad, sensorMin, sensorMax (PedalAnalogValues order).
        private ushort[] Values(int pin)
        {
            double span = Math.Max(1, CalibrationMax[pin] - CalibrationMin[pin]);
            double calibrated = Math.Clamp((_raw[pin] - CalibrationMin[pin]) / span, 0, 1);
            double live = Math.Max(0.01, 1 - (DeadzoneMin[pin] + DeadzoneMax[pin]) / 100.0);
            double deadzone = Math.Clamp((calibrated - DeadzoneMin[pin] / 100.0) / live, 0, 1);
            double curve = CurveActive[pin] ? FollowCurve(Curve[pin], deadzone) : deadzone;
            return new[]
            {
                _raw[pin], _raw[pin], Full(calibrated), Full(deadzone), Full(curve), Full(curve), _rawSeenMin[pin], _rawSeenMax[pin]
            };
        }

        protected override byte[] HandleReport(byte[] report)
        {
            var reply = new byte[ReportSize];
            reply[0] = 2;
            reply[1] = report[1];
            switch (report[1])
            {
                case 0x00:
                    reply[1] = Flash[report[3] << 8 | report[4]];
                    break;
                case 0x01:
                    if (DateFirmware)
                    {
                        Encoding.ASCII.GetBytes(FirmwareDate).Take(19).ToArray().CopyTo(reply, 1);
                        break;
                    }

                    reply[2] = FirmwareMajor;
                    reply[3] = FirmwareMinor;
                    reply[4] = (byte)FirmwareBuild;
                    reply[5] = (byte)(FirmwareBuild >> 8);
                    reply[6] = BootloaderMajor;
                    reply[7] = BootloaderMinor;
                    break;
                case 0x05:
                    SavedCount++;
                    return null;
                case 0x06:
                    SetDefaults();
                    HardwareId = report[2];
                    if (report[3] == 0x01 && report[4] == 0xFF)
                    {
                        Restart(this);
                    }

                    return null;
                case 0x07:
                    Serial = Encoding.ASCII.GetString(report, 2, 10);
                    break;
                case 0x08:
                    Encoding.ASCII.GetBytes(Serial).CopyTo(reply, 1);
                    break;
                case 0x09:
                    reply[2] = HardwareId;
                    break;
                case 0x0A:
                    Restart(this);
                    return null;
                case 0x0B:
                    EnterBootloader();
                    return null;
                case 0x12:
                case 0x13:
                    if (report[1] == 0x12)
                    {
                        Rgb = Color.FromArgb(report[2], report[3], report[4]);
                    }

                    reply[1] = Rgb.R;
                    reply[2] = Rgb.G;
                    reply[3] = Rgb.B;
                    reply[4] = Brightness;
                    break;
                case 0x14:
                    LedReports++;
                    for (int i = 0, led = report[3] << 8 | report[4]; i < report[2] && i < 19 && led + i < Leds.Length; i++)
                    {
                        Leds[led + i] = Color.FromArgb(report[5 + i * 3], report[6 + i * 3], report[7 + i * 3]);
                    }

                    return null;
                case 0x30:
                    SetAnalogOption(report);
                    return report;
                case 0x31:
                    GetAnalogOption(report, reply);
                    break;
                case 0x32:
                    reply[2] = report[2];
                    reply[3] = report[2] < Pins ? Positions[report[2]] : (byte)0;
                    break;
                case 0x40:
                    if (report[2] < Overrides.Length)
                    {
                        Overrides[report[2]] = report[3];
                    }

                    break;
                case 0x41:
                    Overrides.CopyTo(reply, 2);
                    break;
                case 0x42:
                    reply[1] = (byte)(ClutchConnected ? 1 : 0);
                    break;
                case 0x43:
                    new[] { BrakeVariant, ThrottleVariant, ClutchVariant, LedLayout, LedCount }.CopyTo(reply, 2);
                    break;
                case 0x50:
                    Abs = report[2] != 0;
                    reply[2] = (byte)(Abs ? 1 : 0);
                    break;
                case 0x51:
                    reply[2] = (byte)(Abs ? 1 : 0);
                    break;
            }

            return reply;
        }

        // Sub-commands as the project's builders name them (0x03 = calibration maximum, 0x04 = minimum).
        private void SetAnalogOption(byte[] report)
        {
            int pin = report[3];
            ushort value = (ushort)(report[4] << 8 | report[5]);
            switch (report[2])
            {
                case 0x03 when pin < Pins:
                    CalibrationMax[pin] = value;
                    break;
                case 0x04 when pin < Pins:
                    CalibrationMin[pin] = value;
                    break;
                case 0x0B when pin < Pins:
                    DeadzoneMax[pin] = value;
                    break;
                case 0x0C when pin < Pins:
                    DeadzoneMin[pin] = value;
                    break;
                case 0x0D when pin < Pins:
                    CalibrationMax[pin] = value;
                    CalibrationMin[pin] = (ushort)(report[6] << 8 | report[7]);
                    DeadzoneMax[pin] = (ushort)(report[8] << 8 | report[9]);
                    DeadzoneMin[pin] = (ushort)(report[10] << 8 | report[11]);
                    CurveActive[pin] = report[12] != 0;
                    break;
                case 0x0E when pin < Pins:
                    CurveActive[pin] = report[4] != 0;
                    break;
                case 0x0F when pin < Pins && report[4] < CurvePoints:
                    Curve[pin][report[4]] = Math.Min(report[5], (byte)100);
                    break;
                case 0x11:
                    CalibrationMode = report[3];
                    break;
                case 0x12:
                    CalibrationInProgress = report[3] != 0;
                    break;
                case 0x20:
                    ProfileId = new Guid(report.AsSpan(3, 16));
                    break;
            }
        }

        private void GetAnalogOption(byte[] report, byte[] reply)
        {
            int pin = report[3];
            reply[2] = report[2];
            reply[3] = report[3];
            switch (report[2])
            {
                case 0x10 when report[3] == 0x04:
                    for (int p = 0; p < Pins; p++)
                    {
                        ushort[] values = Values(p);
                        for (int k = 0; k < values.Length; k++)
                        {
                            reply[1 + p * 16 + k * 2] = (byte)values[k];
                            reply[2 + p * 16 + k * 2] = (byte)(values[k] >> 8);
                        }
                    }

                    break;
                case 0x10 when report[3] == 0x03:
                    for (int p = 0; p < Pins; p++)
                    {
                        ushort[] values = Values(p);
                        PutBigEndian(reply, 1 + p * 6, values[0], values[2], values[5]);
                    }

                    break;
                case 0x20:
                    ProfileId.ToByteArray().CopyTo(reply, 1);
                    break;
                case 0x11:
                    reply[3] = CalibrationMode;
                    break;
                case 0x03 when pin < Pins:
                    PutBigEndian(reply, 4, CalibrationMax[pin]);
                    break;
                case 0x04 when pin < Pins:
                    PutBigEndian(reply, 4, CalibrationMin[pin]);
                    break;
                case 0x0B when pin < Pins:
                    PutBigEndian(reply, 4, DeadzoneMax[pin]);
                    break;
                case 0x0C when pin < Pins:
                    PutBigEndian(reply, 4, DeadzoneMin[pin]);
                    break;
                case 0x0D when pin < Pins:
                    PutBigEndian(reply, 4, CalibrationMax[pin], CalibrationMin[pin], DeadzoneMax[pin], DeadzoneMin[pin]);
                    reply[12] = (byte)(CurveActive[pin] ? 1 : 0);
                    break;
                case 0x0E when pin < Pins:
                    reply[4] = (byte)(CurveActive[pin] ? 1 : 0);
                    break;
                case 0x0F when pin < Pins:
                    reply[4] = report[4];
                    reply[5] = report[5];
                    for (int i = report[4]; i < Math.Min(CurvePoints, report[4] + report[5]) && 6 + i - report[4] < ReportSize; i++)
                    {
                        reply[6 + i - report[4]] = Curve[pin][i];
                    }

                    break;
            }
        }

        private void SetDefaults()
        {
            for (int pin = 0; pin < Pins; pin++)
            {
                CalibrationMin[pin] = SensorRest;
                CalibrationMax[pin] = SensorFull;
                DeadzoneMin[pin] = 0;
                DeadzoneMax[pin] = 0;
                CurveActive[pin] = false;
                for (int i = 0; i < CurvePoints; i++)
                {
                    Curve[pin][i] = (byte)(i * 100 / (CurvePoints - 1));
                }
            }

            Array.Fill(Overrides, NotOverridden);
            CalibrationMode = 0;
            CalibrationInProgress = false;
            Abs = false;
            ProfileId = Guid.Empty;
            Rgb = Color.FromArgb(255, 255, 255);
        }

        private static double FollowCurve(byte[] points, double x)
        {
            double at = x * (points.Length - 1);
            int i = Math.Min((int)at, points.Length - 2);
            return Math.Clamp((points[i] + (points[i + 1] - points[i]) * (at - i)) / 100.0, 0, 1);
        }

        private static ushort Full(double share)
        {
            return (ushort)Math.Round(share * ushort.MaxValue);
        }

        private static void PutBigEndian(byte[] buffer, int offset, params ushort[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                buffer[offset + i * 2] = (byte)(values[i] >> 8);
                buffer[offset + i * 2 + 1] = (byte)values[i];
            }
        }
    }
}
