// Stands in for the wheelbase (HID 0x2433:0xF300): answers its own commands and relays requests to its CAN nodes.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace Stubs.Devices
{
    public class WheelbaseStandIn : HidStandInDevice
    {
        public WheelbaseStandIn(string path = "hid#vid_2433&pid_f300#wheelbase") : base(path, 0x2433, 0xF300)
        {
            Bootloader = new DfuBootloaderStandIn(path + "#dfu", 0x2433, 0xB300, "Calvelin SimSports", "Invicta Wheelbase - DFU", () => this);
        }

        public byte FirmwareMajor { get; set; } = 1;
        public byte FirmwareMinor { get; set; } = 2;
        public ushort FirmwareBuild { get; set; }
        public byte BootloaderMajor { get; set; } = 1;
        public byte BootloaderMinor { get; set; }

        // False: the device info request goes unanswered, as with a firmware that does not know it.
        public bool ReportsFirmware { get; set; } = true;
        public string Serial { get; set; } = "WB00000001";
        public DfuBootloaderStandIn Bootloader { get; }

        // Lock the list itself while changing or reading it.
        public List<CanNodeStandIn> Nodes { get; } = new List<CanNodeStandIn>();

        internal void ReplaceNode(CanNodeStandIn node, CanNodeStandIn replacement)
        {
            lock (Nodes)
            {
                int index = Nodes.IndexOf(node);
                if (index >= 0)
                {
                    Nodes[index] = replacement;
                }
            }
        }

        protected override byte[] HandleReport(byte[] report)
        {
            var reply = new byte[ReportSize];
            reply[0] = 2;
            reply[1] = report[1];
            switch (report[1])
            {
                case 0x01:
                    if (!ReportsFirmware)
                    {
                        return null;
                    }

                    reply[2] = FirmwareMajor;
                    reply[3] = FirmwareMinor;
                    BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(4), FirmwareBuild);
                    reply[6] = BootloaderMajor;
                    reply[7] = BootloaderMinor;
                    break;
                case 0x08:
                    Encoding.ASCII.GetBytes(Serial).CopyTo(reply, 1);
                    break;
                case 0x0B:
                    Restart(Bootloader);
                    return null;
                case 0x60:
                    lock (Nodes)
                    {
                        reply[2] = (byte)Nodes.Count;
                        for (int i = 0; i < Nodes.Count; i++)
                        {
                            CanNodeStandIn node = Nodes[i];
                            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(3 + i * 5), (ushort)node.Vid);
                            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(5 + i * 5), (ushort)node.Pid);
                            reply[7 + i * 5] = node.NodeId;
                        }
                    }

                    break;
                case 0x61:
                    Relay(report, reply);
                    break;
            }

            return reply;
        }

        // Reply: [2] node id, [3] node status (2 = success, 0 = no such node or refused), node reply from its byte 1 at [4].
        private void Relay(byte[] report, byte[] reply)
        {
            CanNodeStandIn node;
            lock (Nodes)
            {
                node = Nodes.Find(n => n.NodeId == report[2]);
            }

            var request = new byte[ReportSize];
            request[0] = 2;
            Array.Copy(report, 3, request, 1, ReportSize - 3);
            byte[] nodeReply = node?.HandleRequest(this, request);
            reply[2] = report[2];
            if (nodeReply != null)
            {
                reply[3] = 2;
                Array.Copy(nodeReply, 1, reply, 4, ReportSize - 4);
            }
        }
    }
}
