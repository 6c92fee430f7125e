/*
 * Exchanges fixed 64-byte packets with a device over the first interface's OUT and IN pipes,
 * implementing the base communicator's send and read calls. Every public call funnels into
 * WritePacket, WaitForPacket and Transfer under one lock, so a write and the read of its reply
 * never interleave with another caller's. Transfer repeats a write-then-wait cycle, and
 * WaitForPacket keeps reading until a packet passes the acceptance check or the deadline passes.
 * Results are wrapped by ToReply with a CommunicationResult code. Read-only calls pass a null
 * packet to Transfer, while send calls refuse null before reaching it.
 */
using System;
using MadWizard.WinUSBNet;
using QuavaVex.Services.DAO.DataObjects;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices.Devices;
using static QuavaVex.Services.DAO.DeviceUsbCommunicatorHidV2;

namespace QuavaVex.Services.DAO
{
    public class DeviceUsbCommunicatorWinUsb : DeviceUsbCommunicator
    {
        /// <summary>
        /// Every packet written or read is exactly this size: longer outgoing data is cut to it and
        /// shorter data is zero-padded.
        /// </summary>
        private const int PacketSize = 64;
        /// <summary>
        /// ReadData waits only this long, so it acts as a poll and returns null when nothing is
        /// waiting.
        /// </summary>
        private const int PollTimeoutMs = 1;

        /// <summary>
        /// Held for each whole exchange. It also guards the pipes' timeout policy, which every read
        /// and write overwrites just before its transfer.
        /// </summary>
        private readonly object exchangeLock = new object();
        private readonly USBPipe outPipe;
        private readonly USBPipe inPipe;

        /// <summary>
        /// Uses the pipes of interface 0 and sets all the base buffer sizes to the packet size.
        /// </summary>
        public DeviceUsbCommunicatorWinUsb(USBDevice usbDevice, SimSportsDevice device, string usbPath) : base(usbPath, device)
        {
            BufferSize = PacketSize;
            UBufferSize = PacketSize;
            PayloadSize = PacketSize;
            outPipe = usbDevice.Interfaces[0].OutPipe;
            inPipe = usbDevice.Interfaces[0].InPipe;
        }

        /// <summary>
        /// Returns false instead of throwing on any pipe error or timeout, so callers can count it
        /// as one failed attempt.
        /// </summary>
        private bool WritePacket(byte[] outBytes, int timeout)
        {
            var packet = new byte[PacketSize];
            // A 3-byte command goes out as those 3 bytes followed by 61 zeros; a 70-byte array
            // loses its last 6 bytes.
            Array.Copy(outBytes, packet, Math.Min(outBytes.Length, PacketSize));
            try
            {
                outPipe.Policy.PipeTransferTimeout = timeout;
                outPipe.Write(packet);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The pipe throws when nothing arrives within the timeout.
        private byte[] ReadPacket(int timeout)
        {
            var packet = new byte[PacketSize];
            try
            {
                inPipe.Policy.PipeTransferTimeout = timeout;
                inPipe.Read(packet);
                return packet;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The deadline is fixed once, so rejected packets use up the same budget. With a timeout
        /// of 100 and a packet rejected after 30 ms, the next read may wait only about 70 ms. A
        /// read that returns null ends the wait at once, and a cancellation request also returns
        /// null.
        /// </summary>
        private byte[] WaitForPacket(Func<byte[], bool> accept, int timeout)
        {
            var deadline = Environment.TickCount64 + timeout;
            while (!CancellationTokenQueueExecutionThread.IsCancellationRequested)
            {
                var remaining = (int)(deadline - Environment.TickCount64);
                if (remaining <= 0)
                    return null;

                var packet = ReadPacket(remaining);
                if (packet == null)
                    return null;
                if (accept(packet))
                    return packet;
            }

            return null;
        }

        // outBytes null = read only.
        private byte[] Transfer(byte[] outBytes, Func<byte[], bool> accept, uint retries, int timeout)
        {
            lock (exchangeLock)
            {
                // The attempt count comes from SetRetries. A failed write counts as Failed and
                // skips the wait, a missing reply counts as Timeout, and the first accepted packet
                // returns Success. The last attempt decides the code: a timeout followed by a
                // failed write gives Failed.
                var result = CommunicationResult.Failed;
                for (uint attempt = 0; attempt < SetRetries(retries); attempt++)
                {
                    if (outBytes != null && !WritePacket(outBytes, timeout))
                    {
                        result = CommunicationResult.Failed;
                        continue;
                    }

                    var packet = WaitForPacket(accept, timeout);
                    if (packet != null)
                        return ToReply(CommunicationResult.Success, packet);

                    result = CommunicationResult.Timeout;
                }

                return ToReply(result, null);
            }
        }

        private byte[] SendAndReceive(byte[] outBytes, Func<byte[], bool> accept, uint retries, int timeout)
        {
            // A null packet is refused here because Transfer would treat it as a read-only
            // request.
            return outBytes == null ? ToReply(CommunicationResult.Failed, null) : Transfer(outBytes, accept, retries, timeout);
        }

        public override byte[] ReadData()
        {
            lock (exchangeLock)
            {
                var packet = ReadPacket(PollTimeoutMs);
                return packet == null ? null : ToReply(CommunicationResult.Success, packet);
            }
        }

        public override byte[] ReadDataWithRetries(int retries = 0, int timeout = DefaultTimeoutMs)
        {
            // Negative retries are clamped to 0 before the uint cast, which would otherwise turn
            // -1 into 4294967295.
            return Transfer(null, ById(UInt32.MaxValue), (uint)Math.Max(0, retries), timeout);
        }

        public override byte[] ReadDataWithLoopAndRetries<T>(T expectedIncomingReportId, int retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            // Convert.ToUInt32 throws when the id converts to a negative or too-large value.
            return ReadDataWithLoopAndRetries(Convert.ToUInt32(expectedIncomingReportId), retries, gamepadId, timeout);
        }

        public override byte[] ReadDataWithLoopAndRetries(uint expectedIncomingReportId = UInt32.MaxValue, int retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            return Transfer(null, ById(expectedIncomingReportId), (uint)Math.Max(0, retries), timeout);
        }

        public override byte[] ReadDataWithLoopAndRetries(Func<CommunicationThread, bool> validationFunc, uint retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            return Transfer(null, ByValidation(validationFunc), retries, timeout);
        }

        public override bool SendDataNoRead(byte[] outBytes, uint retries = 0)
        {
            return SendDataNoRead(outBytes, DefaultTimeoutMs, retries);
        }

        public override bool SendDataNoRead(byte[] outBytes, int timeout, uint retries)
        {
            if (outBytes == null)
                return false;

            lock (exchangeLock)
            {
                // Only the write is retried; no reply is awaited.
                for (uint attempt = 0; attempt < SetRetries(retries); attempt++)
                {
                    if (WritePacket(outBytes, timeout))
                        return true;
                }

                return false;
            }
        }

        public override byte[] SendDataWithReturn<T>(byte[] outBytes, T expectedIncomingReportId, uint retries = 5, int timeout = DefaultTimeoutMs)
        {
            return SendAndReceive(outBytes, ById(Convert.ToUInt32(expectedIncomingReportId)), retries, timeout);
        }

        public override byte[] SendDataWithReturn(byte[] outBytes, uint expectedIncomingReportId = UInt32.MaxValue, uint retries = 5, int timeout = DefaultTimeoutMs)
        {
            return SendAndReceive(outBytes, ById(expectedIncomingReportId), retries, timeout);
        }

        public override byte[] SendDataWithReturn(byte[] outBytes, Func<CommunicationThread, bool> validationFunc, uint retries = 5, int timeout = DefaultTimeoutMs)
        {
            return SendAndReceive(outBytes, ByValidation(validationFunc), retries, timeout);
        }

        // The display disposes its USBDevice itself.
        protected override void CloseDeviceHandles()
        {
        }
    }
}
