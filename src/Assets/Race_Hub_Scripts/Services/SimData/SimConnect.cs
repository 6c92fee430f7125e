/*
 * Listens on loopback, on a background thread, for fixed-layout little-endian UDP telemetry
 * datagrams and feeds them into GlobalSimData and GlobalData. Start reads the port from an
 * environment variable, binds the socket and starts the thread. Stop closes the socket to wake a
 * blocked receive, then joins the thread. The receive loop treats a timeout or a socket error as a
 * lost link. HandleDatagram decodes the fields and resets the session when the first packet
 * arrives or when the sim or driver changes, carrying the link state between packets in the loop's
 * locals, which it takes by ref.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuavaVex.Services;

namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public static class SimConnect
    {
        /// <summary>
        /// This is the minimum packet size: the last field is a 4-byte float at offset 39, and 39 +
        /// 4 = 43. Shorter packets are ignored; any extra bytes in longer ones are ignored too.
        /// </summary>
        private const int DatagramLength = 43;
        /// <summary>
        /// If no datagram arrives for 2 s, Receive throws TimedOut and the link counts as lost.
        /// </summary>
        private const int ReceiveTimeoutMs = 2000;

        private static UdpClient client;
        private static Thread receiveThread;
        /// <summary>
        /// volatile so the receive thread sees the false that Stop writes.
        /// </summary>
        private static volatile bool running;

        public static void Start()
        {
            string portText = Environment.GetEnvironmentVariable("SIM_TELEMETRY_PORT");
            // If the variable is missing or not a number, the method logs, returns and starts no
            // thread; Stop still runs safely afterwards because of its null checks.
            if (!int.TryParse(portText, out int port))
            {
                ErrorInformer.AddMessage("SimConnect: SIM_TELEMETRY_PORT is not set, no telemetry");
                return;
            }
            try
            {
                client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            }
            catch (SocketException e)
            {
                ErrorInformer.AddException(e);
                return;
            }
            client.Client.ReceiveTimeout = ReceiveTimeoutMs;
            running = true;
            // The thread keeps its own reference, so Stop setting client to null does not affect
            // the loop.
            UdpClient udp = client;
            // A background thread does not keep the process alive.
            receiveThread = new Thread(() => ReceiveLoop(udp)) { IsBackground = true, Name = "SimConnect" };
            receiveThread.Start();
            ErrorInformer.AddMessage($"SimConnect: listening on 127.0.0.1:{port}");
        }

        public static void Stop()
        {
            // The order matters: running is cleared first, then Close makes a blocked Receive
            // throw, so the loop sees false and exits, and Join waits for that exit.
            running = false;
            client?.Close();
            client = null;
            receiveThread?.Join();
            receiveThread = null;
            // The state is reset after Join, so the loop can no longer overwrite it.
            GlobalData.ConnectionInfo = ConnectionState.Disconnected;
            GlobalData.SimRunning = Sim_ID.None;
        }

        private static void ReceiveLoop(UdpClient udp)
        {
            // Receive overwrites this with each sender's endpoint, and any sender is accepted.
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            bool linkUp = false;
            int simId = -1;
            int driverId = -1;
            while (running)
            {
                byte[] data;
                try
                {
                    data = udp.Receive(ref remote);
                }
                catch (SocketException e)
                {
                    // An exception caused by Stop closing the socket ends the loop without being
                    // logged.
                    if (!running)
                    {
                        break;
                    }
                    // Timeouts are expected when the sim stops sending and are not logged; both
                    // timeouts and other errors are treated as a disconnect.
                    if (e.SocketErrorCode != SocketError.TimedOut)
                    {
                        ErrorInformer.AddException(e);
                    }
                    // The message is logged once per drop, because linkUp stays false until the
                    // next packet arrives.
                    if (linkUp)
                    {
                        ErrorInformer.AddMessage("SimConnect: sim disconnected");
                    }
                    linkUp = false;
                    GlobalData.ConnectionInfo = ConnectionState.Disconnected;
                    GlobalData.SimRunning = Sim_ID.None;
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                if (data.Length < DatagramLength)
                {
                    continue;
                }
                try
                {
                    // Link state passes by ref so it persists across packets; a failure while
                    // handling one packet is logged and the loop carries on.
                    HandleDatagram(data, ref linkUp, ref simId, ref driverId);
                }
                catch (Exception e)
                {
                    ErrorInformer.AddException(e);
                }
            }
        }

        private static void HandleDatagram(byte[] data, ref bool linkUp, ref int lastSimId, ref int lastDriverId)
        {
            ReadOnlySpan<byte> d = data;
            // Layout by byte offset: 0 sim id, 4 driver id, 8 lap time in ms, 12 sector (each
            // int32), 16 lap fraction (double), 24 pit state (byte), 25 rpm, 29 speed in km/h
            // (each float), 33 gear (signed byte), 34 flag bits (uint32), 38 sector count (byte),
            // 39 track length in m (float).
            int simId = BinaryPrimitives.ReadInt32LittleEndian(d.Slice(0));
            int driverId = BinaryPrimitives.ReadInt32LittleEndian(d.Slice(4));
            int lapTimeMs = BinaryPrimitives.ReadInt32LittleEndian(d.Slice(8));
            int sector = BinaryPrimitives.ReadInt32LittleEndian(d.Slice(12));
            double lapFraction = BinaryPrimitives.ReadDoubleLittleEndian(d.Slice(16));
            // The byte value maps 0 to OnTrack, 1 to PitLane and 2 to InPitBox.
            byte pitState = d[24];
            float rpm = BinaryPrimitives.ReadSingleLittleEndian(d.Slice(25));
            float speedKph = BinaryPrimitives.ReadSingleLittleEndian(d.Slice(29));
            // Read as signed, so for example byte 255 becomes gear -1.
            sbyte gear = (sbyte)d[33];
            uint flags = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(34));
            byte sectorCount = d[38];
            float trackLengthM = BinaryPrimitives.ReadSingleLittleEndian(d.Slice(39));

            // On the first packet of a link, or when the sim or driver changes, the session is
            // cleared using this packet's sector count and the driver is added with 0 laps and
            // made the player. Later packets skip this block, so a new sector count or track
            // length from the same sim and driver is not applied.
            if (!linkUp || simId != lastSimId || driverId != lastDriverId)
            {
                GlobalData.SimRunning = (Sim_ID)simId;
                GlobalData.ConnectionInfo = ConnectionState.Connected;
                GlobalSimData.SetSimID((Sim_ID)simId);
                GlobalSimData.Clear(sectorCount, false);
                GlobalSimData.AddDriver(driverId, 0, trackLengthM);
                GlobalSimData.SetPlayerID(driverId);
                linkUp = true;
                lastSimId = simId;
                lastDriverId = driverId;
                ErrorInformer.AddMessage($"SimConnect: {(Sim_ID)simId} connected, driver {driverId}, {sectorCount} sectors, track {trackLengthM} m");
            }

            // Lap time, sector, lap fraction and pit state are passed on for every packet.
            GlobalSimData.UpdateCurrentLapTime(driverId, new CustomTimes(lapTimeMs, false), sector, lapFraction, (PitState)pitState, true);
            GlobalSimData.AddorUpdate_DataDictionary(KeyShort.RPM, (double)rpm);
            GlobalSimData.AddorUpdate_DataDictionary(KeyShort.Speed, (double)speedKph);
            GlobalSimData.AddorUpdate_DataDictionary(KeyShort.Gear, (int)gear);
            for (FIA_Flags flag = FIA_Flags.Green; flag < FIA_Flags.Maxvalue; flag++)
            {
                // Flag n is read from bit n - 1, so Green is bit 0 and Black is bit 6. For
                // example, flags 0b110 sets Yellow and Blue on and all the others off. Every flag
                // is written on every packet, so a cleared bit turns its flag off.
                GlobalSimData.AddorUpdate_FlagDictionary(flag, (flags & (1u << ((int)flag - 1))) != 0);
            }
        }
    }
}
