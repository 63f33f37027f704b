// Stand-in for the Windows Runtime API that MTHIDPCL and MTPPHIDServicePCL call (HID devices,
// device enumeration and watchers, buffers), which does not exist on this machine. Only the members
// the SDK calls are here. A "HID device" is the reader stand-in (stubs/Reader) reached over loopback:
// 127.0.0.1 on the port in READER_HID_PORT (default 2600). Each message on that link is
// [kind, length low, length high, bytes]; kind 0 asks for a feature report (bytes: report id),
// 1 sends a feature report, 2 is the reader's answer to either, 3 an input report from the reader.
// On connecting, the reader first sends a kind 2 message holding its name.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage
{
    public enum FileAccessMode { Read, ReadWrite }
}

namespace Windows.Storage.Streams
{
    using System.IO;

    /// <summary>
    /// Here IBuffer exposes only a read-only Length, while the Windows interface also has Capacity
    /// and lets Length be set.
    /// </summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>A byte buffer whose contents are written through its stream.</summary>
    public class Buffer : IBuffer
    {
        internal readonly MemoryStream Stream;
        public Buffer(byte[] data = null) { Stream = new MemoryStream(); if (data != null) Stream.Write(data, 0, data.Length); Stream.Position = 0; }
        public uint Length => (uint)Stream.Length;
    }

    public class DataReader
    {
        private readonly Stream stream;
        private DataReader(Stream stream) { this.stream = stream; }
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(new MemoryStream(((Buffer)buffer).Stream.ToArray()));
        /// <summary>
        /// A short read here leaves the rest of value zeroed without any error, whereas Windows
        /// throws when fewer bytes remain unread than value needs.
        /// </summary>
        public void ReadBytes(byte[] value) => stream.Read(value, 0, value.Length);
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using System.IO;
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        public static Stream AsStream(this IBuffer source) => ((Buffer)source).Stream;
        public static byte[] ToArray(this IBuffer source) => ((Buffer)source).Stream.ToArray();
    }
}

namespace Windows.Devices.Enumeration
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Windows.Devices.HumanInterfaceDevice;
    using Windows.Foundation;

    public class DeviceInformation
    {
        public string Id { get; internal set; }
        public string Name { get; internal set; }

        /// <summary>Lists the reader stand-in while it answers on its loopback HID port.</summary>
        public static Task<DeviceInformationCollection> FindAllAsync(string selector)
        {
            // The selector is ignored here, so any query lists the reader whenever it answers;
            // Windows returns only the devices that match the AQS selector.
            return Task.Run(() =>
            {
                DeviceInformationCollection found = new DeviceInformationCollection();
                string name = HidDevice.Probe();
                if (name != null)
                    found.Add(new DeviceInformation { Id = HidDevice.DeviceId, Name = name });
                return found;
            });
        }

        public static DeviceWatcher CreateWatcher() => new DeviceWatcher();
    }

    public class DeviceInformationCollection : List<DeviceInformation> { }

    public class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    /// <summary>Raises Updated for a device whose link to the reader dropped while it was open.</summary>
    public class DeviceWatcher
    {
        private static readonly List<DeviceWatcher> started = new List<DeviceWatcher>();
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;

        /// <summary>
        /// Start only registers the watcher for DeviceLost. Windows raises Added for each matching
        /// device after Start, but this stub never raises Added or Removed.
        /// </summary>
        public void Start() { lock (started) started.Add(this); }
        public void Stop() { lock (started) started.Remove(this); }

        internal static void DeviceLost(string id)
        {
            DeviceWatcher[] watchers;
            lock (started) watchers = started.ToArray();
            foreach (DeviceWatcher w in watchers)
                w.Updated?.Invoke(w, new DeviceInformationUpdate { Id = id });
        }
    }
}

namespace Windows.Devices.Enumeration.Pnp
{
    using System.Collections.Generic;
    using Windows.Foundation;

    public enum PnpObjectType { DeviceContainer }

    public class PnpObjectUpdate
    {
        public string Id { get; internal set; }
        public IReadOnlyDictionary<string, object> Properties { get; internal set; }
    }

    /// <summary>Container watcher: this stand-in has no device containers, so it raises nothing.</summary>
    public class PnpObjectWatcher
    {
        public event TypedEventHandler<PnpObjectWatcher, PnpObjectUpdate> Updated;
        public void Start() { }
        public void Stop() { }
    }

    public static class PnpObject
    {
        public static PnpObjectWatcher CreateWatcher(PnpObjectType type, IEnumerable<string> requestedProperties, string aqsFilter) => new PnpObjectWatcher();
    }
}

namespace Windows.Devices.HumanInterfaceDevice
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Runtime.InteropServices.WindowsRuntime;
    using System.Threading;
    using System.Threading.Tasks;
    using Windows.Devices.Enumeration;
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;

    public class HidFeatureReport
    {
        public IBuffer Data { get; internal set; }
    }

    public class HidInputReport
    {
        public IBuffer Data { get; internal set; }
    }

    public class HidInputReportReceivedEventArgs
    {
        public HidInputReport Report { get; internal set; }
    }

    public class HidDevice : IDisposable
    {
        const byte GET = 0, SET = 1, ANSWER = 2, INPUT = 3;

        internal static int Port
        {
            get { int port; return int.TryParse(Environment.GetEnvironmentVariable("READER_HID_PORT"), out port) ? port : 2600; }
        }

        internal static string DeviceId => "HID#127.0.0.1:" + Port;

        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly Queue<TaskCompletionSource<byte[]>> pending = new Queue<TaskCompletionSource<byte[]>>();
        private readonly string id;
        private volatile bool disposed;

        public event TypedEventHandler<HidDevice, HidInputReportReceivedEventArgs> InputReportReceived;

        private HidDevice(TcpClient client, string id)
        {
            this.client = client;
            this.id = id;
            stream = client.GetStream();
        }

        public static string GetDeviceSelector(ushort usagePage, ushort usageId) => string.Format("System.DeviceInterface.Hid.UsagePage:={0} AND System.DeviceInterface.Hid.UsageId:={1}", usagePage, usageId);

        /// <summary>Connects to the reader stand-in and returns its name, or null when it does not answer.</summary>
        internal static string Probe()
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    c.Connect("127.0.0.1", Port);
                    return System.Text.Encoding.UTF8.GetString(ReadMessage(c.GetStream()).Item2);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Null when the id names no reachable device, as Windows gives.</summary>
        public static Task<HidDevice> FromIdAsync(string deviceId, FileAccessMode accessMode)
        {
            // accessMode is ignored here, while Windows opens the device with the requested
            // access.
            return Task.Run(() =>
            {
                if (deviceId != DeviceId)
                    return null;
                try
                {
                    TcpClient c = new TcpClient();
                    c.Connect("127.0.0.1", Port);
                    ReadMessage(c.GetStream());
                    HidDevice device = new HidDevice(c, deviceId);
                    new Thread(device.ReadLoop) { IsBackground = true }.Start();
                    return device;
                }
                catch (Exception)
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// The report's Data starts as an empty buffer here, whereas Windows sizes it to the
        /// device's feature report length. Callers also cannot replace Data here because its setter
        /// is internal, unlike the settable Windows property.
        /// </summary>
        public HidFeatureReport CreateFeatureReport() => new HidFeatureReport { Data = new Windows.Storage.Streams.Buffer() };

        public async Task<uint> SendFeatureReportAsync(HidFeatureReport report)
        {
            byte[] data = report.Data.ToArray();
            await Request(SET, data);
            return (uint)data.Length;
        }

        public async Task<HidFeatureReport> GetFeatureReportAsync(ushort reportId)
        {
            return new HidFeatureReport { Data = new Windows.Storage.Streams.Buffer(await Request(GET, new byte[] { (byte)reportId })) };
        }

        private Task<byte[]> Request(byte kind, byte[] data)
        {
            TaskCompletionSource<byte[]> answer = new TaskCompletionSource<byte[]>();
            lock (pending)
            {
                if (disposed)
                    throw new ObjectDisposedException("HidDevice");
                pending.Enqueue(answer);
                byte[] message = new byte[data.Length + 3];
                message[0] = kind;
                message[1] = (byte)data.Length;
                message[2] = (byte)(data.Length >> 8);
                Array.Copy(data, 0, message, 3, data.Length);
                stream.Write(message, 0, message.Length);
            }
            return answer.Task;
        }

        private static Tuple<byte, byte[]> ReadMessage(Stream s)
        {
            byte[] header = ReadExactly(s, 3);
            return Tuple.Create(header[0], ReadExactly(s, header[1] | header[2] << 8));
        }

        private static byte[] ReadExactly(Stream s, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = s.Read(data, read, count - read)) <= 0)
                    throw new IOException("link closed");
            return data;
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    Tuple<byte, byte[]> message = ReadMessage(stream);
                    if (message.Item1 == INPUT)
                    {
                        InputReportReceived?.Invoke(this, new HidInputReportReceivedEventArgs { Report = new HidInputReport { Data = new Windows.Storage.Streams.Buffer(message.Item2) } });
                    }
                    else if (message.Item1 == ANSWER)
                    {
                        lock (pending)
                            pending.Dequeue().TrySetResult(message.Item2);
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (pending)
            {
                foreach (TaskCompletionSource<byte[]> answer in pending)
                    answer.TrySetException(new IOException("device removed"));
                pending.Clear();
            }
            if (!disposed)
            {
                disposed = true;
                DeviceWatcher.DeviceLost(id);
            }
        }

        public void Dispose()
        {
            disposed = true;
            client.Close();
        }
    }
}
