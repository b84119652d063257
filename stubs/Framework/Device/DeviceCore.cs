// Stand-in for the missing framework: the device layer core.
// IDevice, BaseDevice (identity, model-XML parsers, two-word float helpers), DEVICE (the device and
// device-operation registry) and DeviceEntityT<T> (the thread that initializes every device, calls its
// Monitor periodically and resets all devices on MSG.RESET).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device
{
    public interface IDevice
    {
        bool Initialize();
        void Monitor();
        void Terminate();
        void Reset();
    }

    public class BaseDevice
    {
        public string Module { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }
        public string DeviceID { get; set; }

        public BaseDevice() { }

        public BaseDevice(string module, string name, string display, string deviceId)
        {
            Module = module;
            Name = name;
            Display = display;
            DeviceID = deviceId;
        }

        // Device life cycle (IDevice); a device class may declare its own.
        public virtual bool Initialize() => true;
        public virtual void Monitor() { }
        public virtual void Terminate() { }
        public virtual void Reset() { }

        /// <summary>The trimmed value of attribute `name` of the node; "" if there is none.</summary>
        private static string AttributeValue(string name, XmlElement node)
        {
            return node != null && node.HasAttribute(name) ? node.GetAttribute(name).Trim() : "";
        }

        private static string IoName(string attr, XmlElement node, string ioModule)
        {
            string v = AttributeValue(attr, node);
            if (v.Length == 0) return null;
            return string.IsNullOrEmpty(ioModule) ? v : $"{ioModule}.{v}";
        }

        public static DIAccessor ParseDiNode(string name, XmlElement node, string ioModule = "")
        {
            var n = IoName(name, node, ioModule);
            return n == null ? null : IO.DI[n];
        }

        public static DOAccessor ParseDoNode(string name, XmlElement node, string ioModule = "")
        {
            var n = IoName(name, node, ioModule);
            return n == null ? null : IO.DO[n];
        }

        public static AIAccessor ParseAiNode(string name, XmlElement node, string ioModule = "")
        {
            var n = IoName(name, node, ioModule);
            return n == null ? null : IO.AI[n];
        }

        public static AOAccessor ParseAoNode(string name, XmlElement node, string ioModule = "")
        {
            var n = IoName(name, node, ioModule);
            return n == null ? null : IO.AO[n];
        }

        /// <summary>
        /// Config item named by attribute `name` (a full key, or a key under ioModule), else the
        /// default path; null if none exists.
        /// </summary>
        public static SCConfigItem ParseScNode(string name, XmlElement node, string ioModule = "", string defaultScPath = "")
        {
            string v = AttributeValue(name, node);
            if (v.Length == 0) v = defaultScPath;
            return FindSc(v, ioModule);
        }

        /// <summary>
        /// Config item named by attribute `name`, looked up under ioModule first, then as a full key.
        /// </summary>
        public static SCConfigItem ParseScNodeEx(string name, XmlElement node, string ioModule = "")
        {
            string v = AttributeValue(name, node);
            if (v.Length == 0) return null;
            if (!string.IsNullOrEmpty(ioModule) && SC.ContainsItem($"{ioModule}.{v}"))
                return SC.GetConfigItem($"{ioModule}.{v}");
            return SC.ContainsItem(v) ? SC.GetConfigItem(v) : null;
        }

        private static SCConfigItem FindSc(string v, string ioModule)
        {
            if (string.IsNullOrEmpty(v)) return null;
            if (SC.ContainsItem(v)) return SC.GetConfigItem(v);
            if (!string.IsNullOrEmpty(ioModule) && SC.ContainsItem($"{ioModule}.{v}"))
                return SC.GetConfigItem($"{ioModule}.{v}");
            return null;
        }

        /// <summary>
        /// The device named by attribute `name` of the model node, registered as "{module}.{value}".
        /// </summary>
        public static T ParseDeviceNode<T>(string module, string name, XmlElement node) where T : class
        {
            string v = AttributeValue(name, node);
            if (v.Length == 0) return null;
            return DEVICE.GetDevice<T>($"{module}.{v}");
        }

        // Two-word floats: Buffer[Index] = low 16 bits, Buffer[Index+1] = high 16 bits of the IEEE
        // single (as BitConverter.GetBytes(float) gives them).
        private static float WordsToFloat(short[] buf, int index)
        {
            if (buf == null || index + 1 >= buf.Length) return 0;
            var b = new byte[4];
            BitConverter.GetBytes(buf[index]).CopyTo(b, 0);
            BitConverter.GetBytes(buf[index + 1]).CopyTo(b, 2);
            return BitConverter.ToSingle(b, 0);
        }

        internal static void FloatToWords(short[] buf, int index, float value)
        {
            if (buf == null || index + 1 >= buf.Length) return;
            var b = BitConverter.GetBytes(value);
            lock (buf)
            {
                buf[index] = BitConverter.ToInt16(b, 0);
                buf[index + 1] = BitConverter.ToInt16(b, 2);
            }
        }

        public static float _GetRealFloat(AIAccessor ai) => ai == null ? 0 : WordsToFloat(ai.Buffer, ai.Index);

        public static float _GetRealFloat(AOAccessor ao) => ao == null ? 0 : WordsToFloat(ao.Buffer, ao.Index);

        public static void _SetRealFloat(AOAccessor ao, float value)
        {
            if (ao != null) FloatToWords(ao.Buffer, ao.Index, value);
        }
    }

    public static class DEVICE
    {
        public delegate bool? DeviceOperation(out string reason, int time, object[] param);
        public delegate bool DeviceOperationBool(out string reason, int time, object[] param);

        private static readonly ConcurrentDictionary<string, object> _devices = new ConcurrentDictionary<string, object>();
        private static readonly ConcurrentDictionary<string, DeviceOperation> _operations = new ConcurrentDictionary<string, DeviceOperation>();

        /// <summary>The device registered under `name`, or null if none or of another type.</summary>
        public static T GetDevice<T>(string name) where T : class
        {
            return name != null && _devices.TryGetValue(name, out var d) ? d as T : null;
        }

        internal static void AddDevice(string name, object device)
        {
            if (_devices.ContainsKey(name))
                LOG.Write($"Device {name} registered twice, the later one is kept");
            _devices[name] = device;
        }

        public static void Register(string name, DeviceOperation op)
        {
            _operations[name] = op;
        }

        public static void Register(string name, DeviceOperationBool op)
        {
            _operations[name] = (out string reason, int time, object[] param) => op(out reason, time, param);
        }

        public static bool CanDo(string name) => name != null && _operations.ContainsKey(name);

        /// <summary>
        /// Runs the device operation `name`; false if unknown or refused. The call runs at once
        /// whether or not the caller waits.
        /// </summary>
        public static bool Do(string name, int time, bool wait, params object[] args)
        {
            if (name == null || !_operations.TryGetValue(name, out var op))
            {
                LOG.Write($"Device operation {name} is not registered");
                return false;
            }
            try
            {
                bool? r = op(out string reason, time, args ?? new object[0]);
                if (r == false && !string.IsNullOrEmpty(reason))
                    LOG.Write($"{name}: {reason}");
                return r != false;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// The thread that runs the devices of the manager T: Initialize() initializes every device in
    /// the order they were added, then calls each device's Monitor every 50 ms; MSG.RESET resets them
    /// all.
    /// </summary>
    public class DeviceEntityT<T> where T : DeviceManagerBase, new()
    {
        public enum MSG { RESET, }

        private readonly ConcurrentQueue<MSG> _msgs = new ConcurrentQueue<MSG>();
        private Thread _thread;
        private volatile bool _running;
        private readonly HashSet<string> _reported = new HashSet<string>();
        private IList<IDevice> _devices;

        public bool Initialize()
        {
            _devices = Singleton<T>.Instance.Devices;
            foreach (var dev in _devices)
            {
                try
                {
                    if (!dev.Initialize())
                        LOG.Write($"Device {Describe(dev)} failed to initialize");
                    if (dev is BaseDevice b)
                        DATA.SubscribeAttributes($"{b.Module}.{b.Name}", dev);
                }
                catch (Exception ex)
                {
                    LOG.Write($"Device {Describe(dev)} initialize: {ex}");
                }
            }

            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "DeviceEntity" };
            _thread.Start();
            return true;
        }

        public void Terminate()
        {
            _running = false;
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join(2000);
        }

        public void PostMsg(MSG msg, params object[] args)
        {
            _msgs.Enqueue(msg);
        }

        private void Run()
        {
            while (_running)
            {
                while (_msgs.TryDequeue(out var msg))
                {
                    if (msg == MSG.RESET)
                        foreach (var dev in _devices)
                            Call(dev, "Reset", dev.Reset);
                }

                foreach (var dev in _devices)
                    Call(dev, "Monitor", dev.Monitor);

                Thread.Sleep(50);
            }
        }

        private void Call(IDevice dev, string what, Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                // Each failing spot is logged once in full, not every cycle.
                string key = Describe(dev) + what + ex.GetType().Name + ex.Message;
                if (_reported.Add(key))
                    LOG.Write($"Device {Describe(dev)} {what}: {ex}");
            }
        }

        private static string Describe(IDevice dev)
        {
            var b = dev as BaseDevice;
            return b == null ? dev.GetType().Name : $"{b.Module}.{b.Name}";
        }
    }
}
