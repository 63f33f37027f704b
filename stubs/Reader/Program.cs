// Stand-in for the PIN pad / card reader: plays the device on 127.0.0.1 for both links at once,
// more than one client at a time. The TCP link is port 26 (MTTCPPCL's default port) with SLIP frames
// whose first byte is the type of MTPPNETServicePCL's SliperBytes; the HID link is the loopback
// link of the Windows Runtime stand-in (stubs/WindowsRuntime), on READER_HID_PORT (default 2600).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FENLAFEN;
using TelsaLio.MTPPSCRA;

namespace Reader
{
    public class ReaderStandIn : IDisposable
    {
        public const int TCP_PORT = 26;
        const byte GET = 0, SET = 1, RESPONSE = 2, INPUT = 3;

        public readonly ReaderDevice Device;
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public ReaderStandIn(ReaderSettings settings)
        {
            Device = new ReaderDevice(settings);
        }

        public static int HidPort
        {
            get { int port; return int.TryParse(Environment.GetEnvironmentVariable("READER_HID_PORT"), out port) ? port : 2600; }
        }

        public void Start()
        {
            Listen(TCP_PORT, ServeTcp);
            Listen(HidPort, ServeHid);
        }

        private void Listen(int port, Action<TcpClient> serve)
        {
            // the port is shared with earlier connections still closing, but not with another reader
            bool taken = true;
            using (TcpClient probe = new TcpClient())
            {
                try
                {
                    probe.Connect(IPAddress.Loopback, port);
                }
                catch (SocketException)
                {
                    taken = false;
                }
            }
            if (taken)
                throw new InvalidOperationException("another reader listens on port " + port);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        lock (clients)
                            clients.Add(client);
                        new Thread(() => Serve(client, serve)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                    // the listener was stopped
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client, Action<TcpClient> serve)
        {
            try
            {
                serve(client);
            }
            catch (Exception)
            {
                // the client went away
            }
            client.Close();
            lock (clients)
                clients.Remove(client);
        }

        private void ServeTcp(TcpClient tcp)
        {
            NetworkStream stream = tcp.GetStream();
            MTSliperOut output = new MTSliperOut();
            MTSlipperIn input = new MTSlipperIn();
            Action<byte, byte[]> send = (type, report) =>
            {
                byte[] frame = output.Convert(new byte[] { type }.Concat(report));
                lock (stream)
                    stream.Write(frame, 0, frame.Length);
            };
            ReaderClient client = new ReaderClient(report => send(INPUT, report));
            input.OnDataReady += (sender, frame) =>
            {
                if (frame.Length < 2)
                    return;
                if (frame[0] == SET)
                {
                    Device.Set(client, frame[1], frame.Skip(2).ToArray());
                    send(RESPONSE, client.Ack);
                }
                else if (frame[0] == GET)
                {
                    send(RESPONSE, Device.Get(client, frame[1]));
                }
            };
            byte[] buffer = new byte[1024];
            for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0; )
                input.Add(buffer.Take(read).ToArray());
        }

        private void ServeHid(TcpClient tcp)
        {
            NetworkStream stream = tcp.GetStream();
            Action<byte, byte[]> send = (kind, data) =>
            {
                byte[] message = new byte[] { kind, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
                lock (stream)
                    stream.Write(message, 0, message.Length);
            };
            ReaderClient client = new ReaderClient(report => send(INPUT, report));
            send(RESPONSE, Encoding.UTF8.GetBytes(Device.Settings.Name));
            while (true)
            {
                byte[] header = ReadExactly(stream, 3);
                byte[] data = ReadExactly(stream, header[1] | header[2] << 8);
                if (header[0] == GET && data.Length > 0)
                {
                    send(RESPONSE, data[0] == (byte)INST.ID.ACK ? client.Ack : Device.Get(client, data[0]));
                }
                else if (header[0] == SET)
                {
                    if (data.Length > 0)
                        Device.Set(client, data[0], data.Skip(1).ToArray());
                    send(RESPONSE, new byte[0]);
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(data, read, count - read)) <= 0)
                    throw new IOException("link closed");
            return data;
        }

        public void Dispose()
        {
            foreach (TcpListener listener in listeners)
                listener.Stop();
            lock (clients)
                foreach (TcpClient client in clients.ToArray())
                    client.Close();
        }

        static void Main(string[] args)
        {
            ReaderSettings settings = ReaderSettings.Parse(args);
            new ReaderStandIn(settings).Start();
            Console.WriteLine("Reader stand-in \"{0}\" on 127.0.0.1: TCP port {1}, HID link port {2}", settings.Name, TCP_PORT, HidPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
