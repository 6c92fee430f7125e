/*
 * Talks to a device on a CAN bus through a separate USB host communicator. Every outgoing packet
 * is wrapped with CanUtilPIC into a relay package addressed to canNodeId and sent through the
 * host. The host's reply is then unwrapped into a 65-byte buffer in which byte 0 holds the node
 * status and the node's own reply starts at byte 2. Retries happen here, one host exchange per
 * attempt, and validation runs on the unwrapped buffer. The read methods always return null, so
 * all traffic is request and reply.
 */
using System;
using QuavaVex.Services.DAO.DataObjects;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.Utils;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;

namespace QuavaVex.Services.DAO
{
    public class DeviceUsbCommunicatorHiCan : DeviceUsbCommunicator
    {
        /// <summary>
        /// Taken once from the holder at construction; every relay package is addressed to this
        /// node.
        /// </summary>
        private readonly byte canNodeId;

        public DeviceUsbCommunicator DeviceUsbCommunicatorCanHost { get; }

        public DeviceUsbCommunicatorHiCan(string usbPath, SimSportsDevice device, CanPidVidHolder canPidVidHolder, DeviceUsbCommunicator canHostCommunicator) : base(usbPath, device)
        {
            canNodeId = canPidVidHolder.CanNodeId;
            DeviceUsbCommunicatorCanHost = canHostCommunicator;
        }

        /// <summary>
        /// Forwards with the base default timeout.
        /// </summary>
        public override bool SendDataNoRead(byte[] outBytes, uint retries = 0)
        {
            return SendDataNoRead(outBytes, DefaultTimeoutMs, retries);
        }

        /// <summary>
        /// The host does the retrying here, and success depends only on the host's result byte, not
        /// on a status from the node.
        /// </summary>
        public override bool SendDataNoRead(byte[] outBytes, int timeout, uint retries)
        {
            if (outBytes == null)
            {
                return false;
            }

            var hostReply = DeviceUsbCommunicatorCanHost.SendDataWithReturn(CanUtilPIC.CreateCanRelayDataPackage(canNodeId, outBytes), UInt32.MaxValue, SetRetries(retries), timeout);
            return hostReply[0] == (byte)CommunicationResult.Success;
        }

        public override byte[] SendDataWithReturn<T>(byte[] outBytes, T expectedIncomingReportId, uint retries = 5, int timeout = DefaultTimeoutMs)
        {
            return SendDataWithReturn(outBytes, Convert.ToUInt32(expectedIncomingReportId), retries, timeout);
        }

        public override byte[] SendDataWithReturn(byte[] outBytes, uint expectedIncomingReportId = UInt32.MaxValue, uint retries = 5, int timeout = DefaultTimeoutMs)
        {
            // UInt32.MaxValue accepts any unwrapped reply; any other id must equal Buffer[1].
            return Relay(outBytes, retries, timeout, reply => expectedIncomingReportId == UInt32.MaxValue || reply.Buffer[1] == expectedIncomingReportId);
        }

        public override byte[] SendDataWithReturn(byte[] outBytes, Func<CommunicationThread, bool> validationFunc, uint retries = 5, int timeout = DefaultTimeoutMs)
        {
            return Relay(outBytes, retries, timeout, validationFunc);
        }

        // Sent directly through the host (under its lock), not through the host's queue.
        private byte[] Relay(byte[] outBytes, uint retries, int timeout, Func<CommunicationThread, bool> validationFunc)
        {
            // If no attempt runs, this fresh array is what the method returns.
            var reply = new byte[65];
            // One host exchange per attempt. The result of the last attempt is what comes back
            // when every attempt fails.
            for (uint attempt = 0; attempt < SetRetries(retries); attempt++)
            {
                // The host is asked for a single try per attempt, so the retries are counted only
                // by this loop.
                var hostReply = DeviceUsbCommunicatorCanHost.SendDataWithReturn(CanUtilPIC.CreateCanRelayDataPackage(canNodeId, outBytes), UInt32.MaxValue, 1, timeout);
                reply = new byte[65];
                // A failed host exchange passes the host's result through and moves on to the next
                // attempt.
                if (hostReply[0] != (byte)CommunicationResult.Success)
                {
                    reply[0] = hostReply[0];
                    continue;
                }

                // Host reply: [2] relay echo, [3] node id, [4] node status, node reply from [5].
                reply[0] = hostReply[4];
                // The node reply copied from host index 5 lands at index 2, so a 65-byte host
                // reply fills bytes 2 to 61.
                reply[1] = 2;
                Array.Copy(hostReply, 5, reply, 2, hostReply.Length - 5);
                // The node's own failure status also counts as a failed attempt.
                if (reply[0] != (byte)CommunicationResult.Success)
                {
                    continue;
                }

                if (validationFunc(new CommunicationThread { Buffer = reply }))
                {
                    return reply;
                }

                // A reply the validator rejects is reported as Timeout if it is the last attempt.
                reply = new byte[65];
                reply[0] = (byte)CommunicationResult.Timeout;
            }

            return reply;
        }

        // A CAN node sends nothing unasked, so there is never anything to read.
        public override byte[] ReadData()
        {
            return null;
        }

        /// <summary>
        /// Every read variant returns null for the reason given above.
        /// </summary>
        public override byte[] ReadDataWithRetries(int retries = 0, int timeout = DefaultTimeoutMs)
        {
            return null;
        }

        public override byte[] ReadDataWithLoopAndRetries<T>(T expectedIncomingReportId, int retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            return null;
        }

        public override byte[] ReadDataWithLoopAndRetries(uint expectedIncomingReportId = UInt32.MaxValue, int retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            return null;
        }

        public override byte[] ReadDataWithLoopAndRetries(Func<CommunicationThread, bool> validationFunc, uint retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs)
        {
            return null;
        }

        /// <summary>
        /// Nothing is closed here, so the host communicator stays open when this one closes.
        /// </summary>
        protected override void CloseDeviceHandles()
        {
        }
    }
}
