// Stand-in for the missing framework: TCP client connections.
//   AsyncSocketDevice (binary): every block received is delivered as it came through OnDataChanged(byte[]).
//   AsyncSocket (text, reachable from MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot): received
//   text is delivered per line (terminator `eol` kept) through OnDataChanged(string).
// Address format "ip:port". Connect runs in the background; failures and drops raise OnErrorHappened.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.Common.Communications
{
    public class ErrorEventArgsDevice : EventArgs
    {
        public string Reason { get; }
        public ErrorEventArgsDevice(string reason) { Reason = reason; }
    }

    /// <summary>Shared TCP client: connects in the background and reads on its own thread.</summary>
    internal class TcpLink
    {
        private TcpClient _client;
        private NetworkStream _stream;
        private readonly object _lock = new object();
        public Action<byte[]> Received;
        public Action<string> Failed;

        public bool IsConnected
        {
            get { lock (_lock) return _client != null && _client.Connected && _stream != null; }
        }

        public void Connect(string address)
        {
            Close();
            var t = new Thread(() => Run(address)) { IsBackground = true, Name = "Tcp " + address };
            t.Start();
        }

        private void Run(string address)
        {
            TcpClient client = null;
            NetworkStream stream;
            try
            {
                int i = (address ?? "").LastIndexOf(':');
                if (i <= 0) throw new ArgumentException($"address \"{address}\" is not ip:port");
                client = new TcpClient();
                client.NoDelay = true;
                client.Connect(address.Substring(0, i), int.Parse(address.Substring(i + 1)));
                stream = client.GetStream();
                lock (_lock)
                {
                    _client = client;
                    _stream = stream;
                }
            }
            catch (Exception ex)
            {
                client?.Close();
                Failed?.Invoke($"connect {address} failed: {ex.Message}");
                return;
            }

            var buf = new byte[4096];
            while (true)
            {
                int n;
                try { n = stream.Read(buf, 0, buf.Length); }
                catch (ThreadAbortException) { return; }
                catch (Exception ex) { n = -1; if (IsCurrent(client)) Failed?.Invoke($"{address}: {ex.Message}"); }
                if (n <= 0)
                {
                    if (n == 0 && IsCurrent(client)) Failed?.Invoke($"{address} closed the connection");
                    lock (_lock)
                        if (_client == client) { _client = null; _stream = null; }
                    client.Close();
                    return;
                }
                var data = new byte[n];
                Array.Copy(buf, data, n);
                try { Received?.Invoke(data); }
                catch (Exception ex) { LOG.Write(ex); }
            }
        }

        private bool IsCurrent(TcpClient c) { lock (_lock) return _client == c; }

        public bool Write(byte[] data)
        {
            NetworkStream s;
            lock (_lock) s = _stream;
            if (s == null) return false;
            try
            {
                lock (s) s.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                Failed?.Invoke("write failed: " + ex.Message);
                return false;
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                _client?.Close();
                _client = null;
                _stream = null;
            }
        }
    }

    public class AsyncSocketDevice : IDisposable
    {
        private readonly TcpLink _link = new TcpLink();

        public event Action<byte[]> OnDataChanged;
        public event Action<ErrorEventArgsDevice> OnErrorHappened;

        public AsyncSocketDevice(string address, string newLine = "\r")
        {
            _link.Received = d => OnDataChanged?.Invoke(d);
            _link.Failed = r => OnErrorHappened?.Invoke(new ErrorEventArgsDevice(r));
        }

        public bool IsConnected => _link.IsConnected;

        public void Connect(string address)
        {
            _link.Connect(address);
        }

        public bool Write(byte[] data) => _link.Write(data);

        public void Dispose() => _link.Close();
    }
}

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot
{
    using MECF.Framework.Common.Communications;

    public class ErrorEventArgs : EventArgs
    {
        public string Reason { get; }
        public ErrorEventArgs(string reason) { Reason = reason; }
    }

    public class AsyncSocket
    {
        private readonly TcpLink _link = new TcpLink();
        private readonly byte[] _eol;
        private readonly List<byte> _pending = new List<byte>();

        public event Action<string> OnDataChanged;
        public event Action<ErrorEventArgs> OnErrorHappened;

        public AsyncSocket(string address, string eol = "\r")
        {
            _eol = Encoding.ASCII.GetBytes(eol ?? "");
            _link.Received = OnReceived;
            _link.Failed = r => OnErrorHappened?.Invoke(new ErrorEventArgs(r));
        }

        public bool IsConnected => _link.IsConnected;

        public void Connect(string address)
        {
            lock (_pending) _pending.Clear();
            _link.Connect(address);
        }

        public bool Write(string msg) => _link.Write(Encoding.ASCII.GetBytes(msg ?? ""));

        private void OnReceived(byte[] data)
        {
            var lines = new List<string>();
            lock (_pending)
            {
                _pending.AddRange(data);
                if (_eol.Length == 0)
                {
                    lines.Add(Encoding.ASCII.GetString(_pending.ToArray()));
                    _pending.Clear();
                }
                else
                {
                    int end;
                    while ((end = AsyncSerialPort.IndexOf(_pending, _eol)) >= 0)
                    {
                        int len = end + _eol.Length;
                        lines.Add(Encoding.ASCII.GetString(_pending.GetRange(0, len).ToArray()));
                        _pending.RemoveRange(0, len);
                    }
                }
            }
            foreach (var l in lines)
                OnDataChanged?.Invoke(l);
        }
    }
}
