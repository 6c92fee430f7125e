/*
 * Exchanges fixed 64-byte HID reports through a pair of file handles. A background reader thread
 * reads whole reports into a blocking queue. Callers write under exchangeLock and then wait on
 * that queue for a report their filter accepts. Every reply is returned as a 65-byte array: byte 0
 * holds the CommunicationResult and bytes 1 to 64 hold the raw report. Once the reader stops, the
 * queue is marked complete, so waiters fail fast instead of timing out. CloseDeviceHandles
 * completes the queue and disposes the streams and handles, which ends the reader.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using QuavaVex.Services.DAO.DataObjects;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices.Devices;

namespace QuavaVex.Services.DAO
{
    public class DeviceUsbCommunicatorHidV2 : DeviceUsbCommunicator
    {
        private const int ReportSize = 64;

        /// <summary>
        /// Serializes whole exchanges, so one caller's request cannot take the reply meant for
        /// another.
        /// </summary>
        private readonly object exchangeLock = new object();
        /// <summary>
        /// Filled only by the reader thread. Callers take from it while they hold exchangeLock.
        /// </summary>
        private readonly BlockingCollection<byte[]> incomingReports = new BlockingCollection<byte[]>();
        private readonly SafeFileHandle writeHandle;
        private readonly SafeFileHandle readHandle;
        private readonly FileStream writeStream;
        private readonly FileStream readStream;

        public DeviceUsbCommunicatorHidV2(string usbPath, SimSportsDevice device, SafeFileHandle writeHandle, SafeFileHandle readHandle) : base(usbPath, device)
        {
            // PayloadSize is one byte less than the 64-byte report.
            BufferSize = ReportSize;
            UBufferSize = ReportSize;
            PayloadSize = ReportSize - 1;
            this.writeHandle = writeHandle;
            this.readHandle = readHandle;
            // A buffer size of 1 turns off FileStream buffering, so each report goes straight to
            // the handle.
            writeStream = new FileStream(writeHandle, FileAccess.Write, 1);
            readStream = new FileStream(readHandle, FileAccess.Read, 1);
            // A background thread does not keep the process alive after the handles close.
            new Thread(ReadReports) { IsBackground = true, Name = "HID reader " + usbPath }.Start();
        }

        private void ReadReports()
        {
            try
            {
                while (true)
                {
                    var report = new byte[ReportSize];
                    var count = 0;
                    // Read can return only part of a report, so the loop continues until exactly
                    // 64 bytes have arrived.
                    while (count < ReportSize)
                    {
                        var read = readStream.Read(report, count, ReportSize - count);
                        // A zero-byte read means the stream has ended, so the reader stops.
                        if (read == 0)
                            return;
                        count += read;
                    }

                    incomingReports.Add(report);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            finally
            {
                // The collection is completed on every exit path. InvalidOperationException is
                // caught because Add throws once CloseDeviceHandles has already completed the
                // collection.
                incomingReports.CompleteAdding();
            }
        }

        /// <summary>
        /// Shifts the report one byte to the right behind the result code. A null report leaves
        /// bytes 1 to 64 as zero.
        /// </summary>
        internal static byte[] ToReply(CommunicationResult result, byte[] report)
        {
            var reply = new byte[ReportSize + 1];
            reply[0] = (byte)result;
            report?.CopyTo(reply, 1);
            return reply;
        }

        /// <summary>
        /// UInt32.MaxValue accepts any report; otherwise raw report byte 0 must match the id.
        /// </summary>
        internal static Func<byte[], bool> ById(uint expectedIncomingReportId)
            => report => expectedIncomingReportId == UInt32.MaxValue || report[0] == expectedIncomingReportId;

        /// <summary>
        /// The validator sees the ToReply layout, so its Buffer[n] is raw report byte n-1.
        /// </summary>
        internal static Func<byte[], bool> ByValidation(Func<CommunicationThread, bool> validationFunc)
            => report => validationFunc(new CommunicationThread { Buffer = ToReply(CommunicationResult.Success, report) });

        private bool WriteReport(byte[] outBytes, int timeout)
        {
            var report = new byte[ReportSize];
            // Short packets are zero-padded and long ones are cut to 64 bytes.
            Array.Copy(outBytes, report, Math.Min(outBytes.Length, ReportSize));
            try
            {
                // A negative timeout writes on the calling thread and blocks until the write
                // finishes.
                if (timeout < 0)
                {
                    writeStream.Write(report, 0, ReportSize);
                    return true;
                }

                // With a timeout, false only means the write did not finish in time. An exception
                // from the write reaches the catch as an AggregateException.
                return Task.Run(() => writeStream.Write(report, 0, ReportSize)).Wait(timeout);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is AggregateException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reports the filter rejects are discarded while the loop keeps waiting within the same
        /// overall deadline.
        /// </summary>
        private byte[] WaitForReport(Func<byte[], bool> accept, int timeout)
        {
            var deadline = Environment.TickCount64 + timeout;
            // Dispose cancels this token before it joins the worker, so a wait never outlasts the join.
            try
            {
                while (true)
                {
                    // Clamped at 0, so a late loop makes one non-blocking TryTake and then gives
                    // up.
                    var remaining = (int)Math.Max(0, deadline - Environment.TickCount64);
                    if (!incomingReports.TryTake(out var report, remaining, CancellationTokenQueueExecutionThread))
                        return null;
                    if (accept(report))
                        return report;
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        // outBytes null = read only.
        private byte[] Transfer(byte[] outBytes, Func<byte[], bool> accept, uint retries, int timeout)
        {
            // The lock is held across every attempt, so retries of one request never interleave
            // with another caller.
            lock (exchangeLock)
            {
                var result = CommunicationResult.Failed;
                for (uint attempt = 0; attempt < SetRetries(retries); attempt++)
                {
                    if (outBytes != null)
                    {
                        // Reports left over from earlier traffic are drained, so a stale report
                        // cannot pass for this request's reply.
                        while (incomingReports.TryTake(out _))
                        {
                        }

                        // Writes here always block without a timeout. A failed write counts as one
                        // used attempt.
                        if (!WriteReport(outBytes, -1))
                        {
                            result = CommunicationResult.Failed;
                            continue;
                        }
                    }

                    var report = WaitForReport(accept, timeout);
                    if (report != null)
                        return ToReply(CommunicationResult.Success, report);

                    // A completed, empty queue means the reader has stopped, which is reported as
                    // Failed; otherwise the attempt timed out.
                    result = incomingReports.IsCompleted ? CommunicationResult.Failed : CommunicationResult.Timeout;
                }

                return ToReply(result, null);
            }
        }

        /// <summary>
        /// A null packet fails at once instead of falling into Transfer's read-only mode.
        /// </summary>
        private byte[] SendAndReceive(byte[] outBytes, Func<byte[], bool> accept, uint retries, int timeout)
        {
            return outBytes == null ? ToReply(CommunicationResult.Failed, null) : Transfer(outBytes, accept, retries, timeout);
        }

        /// <summary>
        /// Non-blocking: it returns one queued report, or null when none is waiting.
        /// </summary>
        public override byte[] ReadData()
        {
            lock (exchangeLock)
            {
                return incomingReports.TryTake(out var report) ? ToReply(CommunicationResult.Success, report) : null;
            }
        }

        /// <summary>
        /// Negative retries are clamped to 0 before the uint cast that SetRetries receives.
        /// </summary>
        public override byte[] ReadDataWithRetries(int retries = 0, int timeout = DefaultTimeoutMs)
        {
            return Transfer(null, ById(UInt32.MaxValue), (uint)Math.Max(0, retries), timeout);
        }

        public override byte[] ReadDataWithLoopAndRetries<T>(T expectedIncomingReportId, int retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            return ReadDataWithLoopAndRetries(Convert.ToUInt32(expectedIncomingReportId), retries, gamepadId, timeout);
        }

        public override byte[] ReadDataWithLoopAndRetries(uint expectedIncomingReportId = UInt32.MaxValue, int retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            return Transfer(null, ById(expectedIncomingReportId), (uint)Math.Max(0, retries), timeout);
        }

        /// <summary>
        /// Read-only variant. Reports the validator rejects are dropped from the queue.
        /// </summary>
        public override byte[] ReadDataWithLoopAndRetries(Func<CommunicationThread, bool> validationFunc, uint retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            return Transfer(null, ByValidation(validationFunc), retries, timeout);
        }

        /// <summary>
        /// Uses a blocking write with no timeout.
        /// </summary>
        public override bool SendDataNoRead(byte[] outBytes, uint retries = 0)
        {
            return SendDataNoRead(outBytes, -1, retries);
        }

        public override bool SendDataNoRead(byte[] outBytes, int timeout, uint retries)
        {
            if (outBytes == null)
                return false;

            lock (exchangeLock)
            {
                for (uint attempt = 0; attempt < SetRetries(retries); attempt++)
                {
                    // Returns at the first write that succeeds. No reply is awaited and the queue
                    // is not drained.
                    if (WriteReport(outBytes, timeout))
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

        /// <summary>
        /// Completing the queue first releases any waiter before the streams close.
        /// </summary>
        protected override void CloseDeviceHandles()
        {
            incomingReports.CompleteAdding();
            writeStream.Dispose();
            readStream.Dispose();
            writeHandle.Dispose();
            readHandle.Dispose();
        }
    }
}
