// Stands in for the device side of a HID device: 64-byte reports over two anonymous pipes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Stubs
{
    public abstract class HidStandInDevice : UsbStandInDevice
    {
        public const int ReportSize = 64;

        private const int RebootMs = 100;

        private readonly object _pipeLock = new object();
        private readonly object _writeLock = new object();
        private readonly object _handleLock = new object();
        private AnonymousPipeServerStream _fromHost;
        private AnonymousPipeServerStream _toHost;

        protected HidStandInDevice(string path, int vid, int pid) : base(path, vid, pid)
        {
        }

        public int RebootCount { get; private set; }

        public SafeFileHandle Open(FileAccess access)
        {
            lock (_pipeLock)
            {
                if (!IsAttached)
                {
                    return new SafeFileHandle(new IntPtr(-1), true);
                }

                if (access == FileAccess.Read)
                {
                    _toHost?.Dispose();
                    _toHost = new AnonymousPipeServerStream(PipeDirection.Out);
                    return TakeClientHandle(_toHost);
                }

                var pipe = new AnonymousPipeServerStream(PipeDirection.In);
                _fromHost = pipe;
                SafeFileHandle handle = TakeClientHandle(pipe);
                new Thread(() => ReadReports(pipe)) { IsBackground = true, Name = "HID stand-in " + Path }.Start();
                return handle;
            }
        }

        protected abstract byte[] HandleReport(byte[] report);

        protected void SendReport(byte[] report)
        {
            lock (_writeLock)
            {
                AnonymousPipeServerStream pipe = _toHost;
                if (pipe == null)
                {
                    return;
                }

                try
                {
                    pipe.Write(report, 0, report.Length);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        // Leaves the bus and comes back, after RebootMs, as the given device (itself, or its bootloader).
        protected void Restart(UsbStandInDevice comeBack)
        {
            RebootCount++;
            Usb.Detach(this);
            // On a thread of its own: a device's reboot does not wait for the thread pool, which the program's blocking tasks can hold up.
            new Thread(() =>
            {
                Thread.Sleep(RebootMs);
                Usb.Attach(comeBack);
            }) { IsBackground = true }.Start();
        }

        protected internal override void OnDetached()
        {
            lock (_pipeLock)
            {
                // The reader thread disposes _fromHost itself: on Unix, disposing a pipe stream with a read
                // blocked on it waits for that read, which ends only when the project writes or closes.
                _toHost?.Dispose();
                _fromHost = null;
                _toHost = null;
            }
        }

        private static SafeFileHandle TakeClientHandle(AnonymousPipeServerStream pipe)
        {
            SafePipeHandle client = pipe.ClientSafePipeHandle;
            var handle = new SafeFileHandle(client.DangerousGetHandle(), true);
            // The returned handle now owns the descriptor; the pipe stream must not close it as well.
            client.SetHandleAsInvalid();
            return handle;
        }

        private void ReadReports(AnonymousPipeServerStream pipe)
        {
            var report = new byte[ReportSize];
            try
            {
                while (ReadReport(pipe, report) && IsAttached && _fromHost == pipe)
                {
                    byte[] reply;
                    lock (_handleLock)
                    {
                        reply = HandleReport((byte[])report.Clone());
                    }

                    if (reply != null)
                    {
                        SendReport(reply);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            lock (_pipeLock)
            {
                pipe.Dispose();
                // Closing a handle on Windows ends the reads pending on the device; here the project's
                // reader ends when the device side of its read pipe closes.
                if (_fromHost == pipe)
                {
                    _toHost?.Dispose();
                    _fromHost = null;
                    _toHost = null;
                }
            }
        }

        private static bool ReadReport(Stream pipe, byte[] report)
        {
            int count = 0;
            while (count < report.Length)
            {
                int read = pipe.Read(report, count, report.Length - count);
                if (read == 0)
                {
                    return false;
                }

                count += read;
            }

            return true;
        }
    }
}
