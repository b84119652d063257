// Stand-in plumbing for the serial devices: each simulator sits on the "sim-" end of a socat pty
// pair whose other end the RT opens as its serial port. Mono's SerialPort cannot open a pty, so the
// tty file is read and written through two FileStreams. Requests are split on CR/LF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Simulators
{
    abstract class PtyDevice : IFaultable
    {
        protected readonly string Pm;
        protected readonly string Name;
        readonly string _path;
        FileStream _out;
        readonly object _writeLock = new object();

        protected PtyDevice(string pm, string name, string path)
        {
            Pm = pm;
            Name = name;
            _path = path;
        }

        /// <summary>Picks the simulator from the device part of the link name (PMA-Rf, PMB-GridChiller, ...).</summary>
        public static PtyDevice Create(string pm, string device, string path)
        {
            switch (device)
            {
                case "Rf":
                case "BiasRf":
                    return new AdTecGeneratorSim(pm, device, path);
                case "match":
                case "Match":
                case "BiasMatch":
                    return new AdTecMatchSim(pm, device, path);
                case "Chiller":
                case "GridChiller":
                    return new SmcChillerSim(pm, device, path);
                case "DryPump":
                    return new DryPumpSim(pm, device, path);
            }
            return null;
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = Pm + "-" + Name }.Start();
        }

        void Run()
        {
            var buf = new byte[1024];
            var line = new List<byte>();
            while (true)
            {
                try
                {
                    using (var input = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                    using (var output = new FileStream(_path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                    {
                        lock (_writeLock) _out = output;
                        Log.Write(Pm + "-" + Name, "listening on " + _path);
                        int n;
                        while ((n = input.Read(buf, 0, buf.Length)) > 0)
                        {
                            for (int i = 0; i < n; i++)
                            {
                                if (buf[i] == '\r' || buf[i] == '\n')
                                {
                                    if (line.Count > 0) Handle(Encoding.ASCII.GetString(line.ToArray()));
                                    line.Clear();
                                }
                                else line.Add(buf[i]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(Pm + "-" + Name, "port error: " + ex.Message);
                }
                lock (_writeLock) _out = null;
                Thread.Sleep(1000);
            }
        }

        /// <summary>Requests received so far (shown by the control port's status).</summary>
        public int Requests;

        void Handle(string request)
        {
            Interlocked.Increment(ref Requests);
            try
            {
                OnRequest(request);
            }
            catch (Exception ex)
            {
                Log.Write(Pm + "-" + Name, "bad request [" + request + "]: " + ex.Message);
            }
        }

        protected abstract void OnRequest(string request);

        protected void Send(string text) => Send(Encoding.ASCII.GetBytes(text));

        protected void Send(byte[] data)
        {
            lock (_writeLock)
            {
                if (_out == null) return;
                _out.Write(data, 0, data.Length);
                _out.Flush();
            }
        }

        public abstract string Fault(string what);
        public abstract string Status();

        /// <summary>The simulated generator feeding a match on the same chamber (match: Rf, BiasMatch: BiasRf).</summary>
        protected static double PowerOf(string pm, string generator)
        {
            lock (Generators)
                return Generators.TryGetValue(pm + "-" + generator, out var g) ? g.Forward : 0;
        }

        protected static readonly Dictionary<string, AdTecGeneratorSim> Generators = new Dictionary<string, AdTecGeneratorSim>();

        /// <summary>Moves value toward target by at most rate*seconds.</summary>
        internal static double Approach(double value, double target, double step)
        {
            if (Math.Abs(target - value) <= step) return target;
            return value + Math.Sign(target - value) * step;
        }
    }
}
