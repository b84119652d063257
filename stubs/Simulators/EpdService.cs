// Stand-in for the EPD (optical endpoint detector) service: WCF net.tcp on loopback (security
// none) with the RT's own EPInterface contracts (src/EPInterface, compiled in). IEPDService echoes
// the heartbeat, records RecipeStart/StartByConfig/Stop/RecipeStop per channel and reports the
// channel state; IEPDCallbackService keeps the callback of each registered client. A step started
// by StartByConfig reaches its end point after "epdTrigger" seconds: every registered client gets
// OnTrigger(channel, step name, ticks), unless the step was stopped first. On the control port as
// device "EPD": "fault EPD down" closes the service (the RT loses it), "fault EPD clear" opens it again,
// "status EPD" shows the last StartByConfig.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using EPInterface;
using EPInterface.Data;
using EPInterface.Datas;

namespace Simulators
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class EpdService : IEPDService, IEPDCallbackService, IFaultable
    {
        class Channel
        {
            public string Recipe = "", Step = "";
            public EPDState State = EPDState.UnSampling;
            public int StepRun;                       // counts steps so a late trigger of an old step is dropped
            public DateTime RecipeStart, StepStart;
            public readonly List<long> StepTimes = new List<long>();
        }

        static readonly EpdService _instance = new EpdService();
        readonly object _lock = new object();
        readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        readonly Dictionary<Guid, IEPDCallback> _clients = new Dictionary<Guid, IEPDCallback>();
        readonly Dictionary<string, string> _options = new Dictionary<string, string>();
        bool _online = true;
        string _lastStep = "";
        static readonly List<ServiceHost> _hosts = new List<ServiceHost>();

        public static void Start()
        {
            Program.Devices["EPD"] = _instance;
            var ports = Settings.Get("epd").Split(',');
            Open(typeof(IEPDService), int.Parse(ports[0]), "EPDService");
            Open(typeof(IEPDCallbackService), int.Parse(ports[1]), "EPDCallbackService");
        }

        static void Open(Type contract, int port, string path)
        {
            var host = new ServiceHost(_instance, new Uri($"net.tcp://127.0.0.1:{port}/"));
            host.AddServiceEndpoint(contract, new NetTcpBinding(SecurityMode.None), path);
            host.Open();
            _hosts.Add(host);
            Log.Write("EPD", $"{contract.Name} on net.tcp://127.0.0.1:{port}/{path}");
        }

        public string Fault(string what)
        {
            lock (_hosts)
            {
                if (what == "down")
                {
                    foreach (var h in _hosts) h.Abort();
                    _hosts.Clear();
                    lock (_lock) _clients.Clear();
                    return "OK EPD down";
                }
                if (what != "clear") return "ERR fault EPD down|clear";
                if (_hosts.Count == 0) Start();
                return "OK EPD up";
            }
        }

        public string Status() { lock (_hosts) return (_hosts.Count > 0 ? "up" : "down") + " clients=" + _clients.Count + " last " + _lastStep; }

        Channel Ch(int channel)
        {
            if (!_channels.TryGetValue(channel, out var ch)) _channels[channel] = ch = new Channel();
            return ch;
        }

        void Record(string text) => Log.Write("EPD", text);

        public int Heartbeat(int counter) => counter;

        public void Register(Guid clientId)
        {
            var callback = OperationContext.Current.GetCallbackChannel<IEPDCallback>();
            lock (_lock) _clients[clientId] = callback;
            Record("Register " + clientId);
        }

        public void UnRegister(Guid clientId)
        {
            lock (_lock) _clients.Remove(clientId);
            Record("UnRegister " + clientId);
        }

        public void RecipeStart(int channel, string name)
        {
            lock (_lock) { var ch = Ch(channel); ch.Recipe = name; ch.RecipeStart = DateTime.Now; ch.StepTimes.Clear(); ch.State = EPDState.Sampling; }
            Record($"RecipeStart channel {channel} recipe {name}");
        }

        public void RecipeStop(int channel)
        {
            lock (_lock) { var ch = Ch(channel); ch.StepRun++; ch.State = EPDState.UnSampling; }
            Record($"RecipeStop channel {channel}");
        }

        public void Start(int channel, int idx, string name, string model) => StartStep(channel, name, "model " + model);

        public void StartByConfig(int channel, int idx, string name, EPDConfig config)
        {
            var c = config?.Columns?.FirstOrDefault();
            StartStep(channel, name, c == null ? "no config" :
                $"{c.algorithmType} criteria {c.nCriteria} wavelength {string.Join(",", c.nWaveLength ?? new ushort[0])} exposure {c.nCCDExposureTime}");
        }

        void StartStep(int channel, string name, string what)
        {
            int run;
            lock (_lock)
            {
                var ch = Ch(channel);
                ch.Step = name; ch.StepStart = DateTime.Now; ch.State = EPDState.Recording;
                run = ++ch.StepRun;
            }
            Record(_lastStep = $"StartByConfig channel {channel} {name}: {what}");
            var delay = (int)(double.Parse(Settings.Get("epdTrigger"), System.Globalization.CultureInfo.InvariantCulture) * 1000);
            System.Threading.Tasks.Task.Delay(delay).ContinueWith(_ => Trigger(channel, run));
        }

        void Trigger(int channel, int run)
        {
            string name;
            List<KeyValuePair<Guid, IEPDCallback>> clients;
            lock (_lock)
            {
                var ch = Ch(channel);
                if (ch.StepRun != run) return;
                ch.State = EPDState.Triggered;
                name = ch.Step;
                clients = _clients.ToList();
            }
            Record($"OnTrigger channel {channel} {name} to {clients.Count} client(s)");
            foreach (var kv in clients)
            {
                try { kv.Value.OnTrigger(channel, name, DateTime.Now.Ticks); }
                catch (Exception ex)
                {
                    Record("callback failed, client dropped: " + ex.Message);
                    lock (_lock) _clients.Remove(kv.Key);
                }
            }
        }

        public void Stop(int channel)
        {
            lock (_lock)
            {
                var ch = Ch(channel);
                if (ch.State == EPDState.Recording || ch.State == EPDState.Triggered)
                    ch.StepTimes.Add((long)(DateTime.Now - ch.StepStart).TotalMilliseconds);
                ch.StepRun++;
                ch.State = EPDState.Sampling;
            }
            Record($"Stop channel {channel}");
        }

        public void Pause(int channel) => Record($"Pause channel {channel}");
        public void Resume(int channel) => Record($"Resume channel {channel}");
        public void SetModel(int channel, string name, string model) => Record($"SetModel channel {channel} {name} {model}");
        public void Online() { _online = true; }
        public void Offline() { _online = false; }
        public bool IsOnline() => _online;
        public void SetOption(string name, string value) { lock (_lock) _options[name] = value; }
        public string GetOption(string name) { lock (_lock) return _options.TryGetValue(name, out var v) ? v : ""; }
        public int QueryChannels() => 2;
        public List<string> QueryChannelNames() => new List<string> { "Channel1", "Channel2" };
        public string QueryChannelName(int channel) => "Channel" + channel;
        public Tuple<string, string> QueryModel(int channel) { lock (_lock) return Tuple.Create(Ch(channel).Step, ""); }
        public double[] QueryWave(int channel) => Enumerable.Range(0, 1024).Select(i => 200.0 + i * 0.7).ToArray();
        public CRawDataItem QueryData(int channel) => new CRawDataItem { Ticket = DateTime.Now.Ticks };
        public EPDState QueryState(int channel) { lock (_lock) return Ch(channel).State; }
        public bool QueryRecordState(int channel) { lock (_lock) return Ch(channel).State == EPDState.Recording; }
        public long QueryRecipeTime(int channel)
        {
            lock (_lock) { var ch = Ch(channel); return ch.Recipe == "" ? 0 : (long)(DateTime.Now - ch.RecipeStart).TotalMilliseconds; }
        }
        public List<long> QueryStepTime(int channel) { lock (_lock) return Ch(channel).StepTimes.ToList(); }
        public List<string> QueryConfigList() => new List<string>();
        public string QueryConfig(string name) => "";
    }
}
