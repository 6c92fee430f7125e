// Stands in for the sim (game): sends one UDP telemetry datagram per sample to 127.0.0.1, as the car drives laps of a short track.
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.Sim
{
    public sealed class StandInSim : IDisposable
    {
        public const byte OnTrack = 0, PitLane = 1, InPitBox = 2;
        public const uint GreenFlag = 1;

        private readonly IPEndPoint target;
        private readonly UdpClient client = new UdpClient();
        private readonly object sendLock = new object();
        private Thread thread;
        private volatile bool running;

        public StandInSim(int port)
        {
            target = new IPEndPoint(IPAddress.Loopback, port);
        }

        private const int SimId = 1;
        private const byte SectorCount = 3;
        private const float TrackLengthM = 1500f;
        private const int SampleIntervalMs = 30;
        private const double PitBoxSeconds = 2.0;

        public int DriverId { get; set; } = 7;
        // Sim seconds per real second: 10 drives a lap of about 50 s in about 5 s.
        public double TimeScale { get; set; } = 1.0;

        public void Start()
        {
            if (thread != null)
            {
                return;
            }
            running = true;
            thread = new Thread(Drive) { IsBackground = true, Name = "StandInSim" };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            thread?.Join();
            thread = null;
        }

        public void Dispose()
        {
            Stop();
            client.Dispose();
        }

        // Sends one given sample in the layout SimConnect reads (little-endian, 43 bytes).
        public void Send(int lapTimeMs, int sector, double lapFraction, byte pitState = OnTrack, float rpm = 0f, float speedKph = 0f, sbyte gear = 0, uint flags = GreenFlag)
        {
            var d = new byte[43];
            BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(0), SimId);
            BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(4), DriverId);
            BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(8), lapTimeMs);
            BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(12), sector);
            BinaryPrimitives.WriteDoubleLittleEndian(d.AsSpan(16), lapFraction);
            d[24] = pitState;
            BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan(25), rpm);
            BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan(29), speedKph);
            d[33] = (byte)gear;
            BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(34), flags);
            d[38] = SectorCount;
            BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan(39), TrackLengthM);
            lock (sendLock)
            {
                client.Send(d, d.Length, target);
            }
        }

        // The car waits in its pit box, leaves at the pit limiter through the pit lane (first tenth of the
        // out-lap), then laps on; speed follows the track's corners, one slow part per sector.
        private void Drive()
        {
            var clock = Stopwatch.StartNew();
            double last = 0, boxTime = 0, lapTime = 0, distance = 0;
            bool outLap = true;
            while (running)
            {
                double now = clock.Elapsed.TotalSeconds;
                double dt = (now - last) * TimeScale;
                last = now;
                double fraction = distance / TrackLengthM;
                byte pit = OnTrack;
                double speed;
                if (boxTime < PitBoxSeconds)
                {
                    boxTime += dt;
                    pit = InPitBox;
                    speed = 0;
                }
                else
                {
                    if (outLap && fraction < 0.1)
                    {
                        pit = PitLane;
                        speed = 60 / 3.6;
                    }
                    else
                    {
                        speed = 33 * (1 + 0.4 * Math.Cos(2 * Math.PI * SectorCount * fraction));
                    }
                    lapTime += dt;
                    distance += speed * dt;
                    if (distance >= TrackLengthM)
                    {
                        distance -= TrackLengthM;
                        lapTime = 0;
                        outLap = false;
                    }
                    fraction = distance / TrackLengthM;
                }
                double kph = speed * 3.6;
                int gear = speed <= 0 ? 0 : Math.Min(6, 1 + (int)(kph / 35));
                float rpm = gear == 0 ? 900f : (float)(3000 + (kph - (gear - 1) * 35) / 35 * 5000);
                int sector = Math.Min(SectorCount, 1 + (int)(fraction * SectorCount));
                try
                {
                    Send((int)(lapTime * 1000), sector, fraction, pit, rpm, (float)kph, (sbyte)gear, GreenFlag);
                }
                catch (SocketException)
                {
                    // Nobody listening yet: the sim drives on, as a game does.
                }
                Thread.Sleep(SampleIntervalMs);
            }
        }
    }
}
