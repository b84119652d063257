using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.CommonData;
using VirgoRT.Devices;
using VirgoRT.Devices.IODevices;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// Fault detection data of one recipe step: while a step runs, the feedback of every device
    /// the step sets a number to (gas sticks, pressure control, source and bias RF) is sampled
    /// once a second; DataList gives min/max/mean/std and the sample count of each item, with the
    /// step's value as set point.
    /// </summary>
    public class Fdc
    {
        private class FdcItem
        {
            public string Name;
            public double SetPoint;
            public Func<double> Read;
            public readonly List<double> Samples = new List<double>();
        }

        private const int SamplePeriodMs = 1000;

        private readonly string _module;
        private readonly object _locker = new object();
        private readonly List<FdcItem> _items = new List<FdcItem>();
        private readonly Timer _timer;

        public Fdc(string module)
        {
            _module = module;
            _timer = new Timer(state => Sample(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Statistics of the current (or last) step, one entry per sampled item.
        /// </summary>
        public List<FdcDataItem> DataList
        {
            get
            {
                lock (_locker)
                {
                    var list = new List<FdcDataItem>();
                    foreach (var item in _items)
                    {
                        int n = item.Samples.Count;
                        double mean = n > 0 ? item.Samples.Average() : 0;
                        double std = n > 0 ? Math.Sqrt(item.Samples.Sum(x => (x - mean) * (x - mean)) / n) : 0;
                        list.Add(new FdcDataItem
                        {
                            Name = item.Name,
                            SetPoint = (float)item.SetPoint,
                            MinValue = (float)(n > 0 ? item.Samples.Min() : 0),
                            MaxValue = (float)(n > 0 ? item.Samples.Max() : 0),
                            MeanValue = (float)mean,
                            StdValue = (float)std,
                            SampleCount = n,
                        });
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Drops the items of the previous recipe.
        /// </summary>
        public void Reset()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            lock (_locker)
                _items.Clear();
        }

        /// <summary>
        /// Starts sampling for a step; commands whose value is not a number, or that name no
        /// device with a feedback (RF power, chamber pressure, gas flow), are not sampled.
        /// </summary>
        public void Start(Dictionary<string, string> stepRecipeCommands)
        {
            lock (_locker)
            {
                _items.Clear();
                if (stepRecipeCommands != null)
                {
                    foreach (var command in stepRecipeCommands)
                    {
                        if (!double.TryParse(command.Value, out double setPoint))
                            continue;
                        var read = GetFeedback(command.Key);
                        if (read == null)
                            continue;
                        _items.Add(new FdcItem { Name = command.Key, SetPoint = setPoint, Read = read });
                    }
                }
            }

            Sample();
            _timer.Change(SamplePeriodMs, SamplePeriodMs);
        }

        /// <summary>
        /// Stops sampling; the collected data stays until the next Start or Reset.
        /// </summary>
        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void Sample()
        {
            lock (_locker)
            {
                foreach (var item in _items)
                {
                    try
                    {
                        item.Samples.Add(item.Read());
                    }
                    catch (Exception ex)
                    {
                        LOG.Write(ex);
                    }
                }
            }
        }

        /// <summary>
        /// The feedback that belongs to a recipe command, from the device named before the first
        /// '.' of the command ("MfcGas1", "PressureControl.SetTVPressure", "Rf.SetPower", ...).
        /// </summary>
        private Func<double> GetFeedback(string command)
        {
            string device = command.Split('.')[0];
            var chamber = DEVICE.GetDevice<JetPM>(_module);

            if (device.StartsWith("MfcGas"))
            {
                var mfc = DEVICE.GetDevice<MfcBase>($"{_module}.{device}");
                if (mfc != null)
                    return () => mfc.FeedBack;
                return null;
            }
            if (chamber == null)
                return null;
            string operation = command.Substring(device.Length).TrimStart('.');
            if (device == VirgoCommon.VirgoDevice.D_PressureCTRL && operation.Contains("Pressure"))
                return () => chamber.ChamberPressure;
            if (device == VirgoCommon.VirgoDevice.D_RFPower && operation.EndsWith("SetPower"))
                return () => chamber.ForwardPower;
            if (device == VirgoCommon.VirgoDevice.D_RFPowerBias && operation.EndsWith("SetPower"))
                return () => chamber.ForwardPowerBias;
            return null;
        }
    }
}
