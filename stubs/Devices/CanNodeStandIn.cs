// Stands in for a device on a wheelbase's CAN bus: answers the requests the wheelbase stand-in relays to it.
namespace Stubs.Devices
{
    public abstract class CanNodeStandIn
    {
        protected CanNodeStandIn(int vid, int pid, byte nodeId)
        {
            Vid = vid;
            Pid = pid;
            NodeId = nodeId;
        }

        public int Vid { get; }

        public int Pid { get; }

        public byte NodeId { get; }

        // The request as the node's own report (byte 0 report id, byte 1 command); returns its reply report, or null
        // when it refuses the request.
        protected internal abstract byte[] HandleRequest(WheelbaseStandIn wheelbase, byte[] request);

        protected static byte[] Echo(byte[] request)
        {
            var reply = new byte[HidStandInDevice.ReportSize];
            reply[0] = 2;
            reply[1] = request[1];
            return reply;
        }
    }
}
