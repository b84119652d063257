// Stand-in for the missing framework: asynchronous serial port. Replies are framed by `newLine`
// (each frame is delivered with its terminator): as text through OnDataChanged when asciiMode, else
// as bytes through OnBinaryDataChanged. Writes are sent as given (callers append their terminator).
// Under Mono a pseudo-terminal (port name that is a path: /dev/pts/N, /tmp/...) cannot be opened as a
// SerialPort, so such a port is read and written as the tty device file through two FileStreams.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.Common.Communications
{
    public class AsyncSerialPort
    {
        private readonly string _portName;
        private readonly int _baudRate;
        private readonly int _dataBits;
        private readonly Parity _parity;
        private readonly StopBits _stopBits;
        private readonly byte[] _newLine;
        private readonly bool _asciiMode;

        private SerialPort _port;
        private Stream _reader;
        private Stream _writer;
        private Thread _thread;
        private volatile bool _open;
        private readonly object _writeLock = new object();

        public event Action<string> OnDataChanged;
        public event Action<byte[]> OnBinaryDataChanged;
        public event Action<string> OnErrorHappened;

        /// <summary>Log every frame sent and received.</summary>
        public bool EnableLog { get; set; }

        public AsyncSerialPort(string name, int baudRate, int dataBits, Parity parity, StopBits stopBits, string newLine = "\r", bool asciiMode = true)
        {
            _portName = name;
            _baudRate = baudRate;
            _dataBits = dataBits;
            _parity = parity;
            _stopBits = stopBits;
            _newLine = Encoding.ASCII.GetBytes(newLine ?? "");
            _asciiMode = asciiMode;
        }

        public bool Open()
        {
            if (_open) return true;
            if (string.IsNullOrWhiteSpace(_portName)) return false;
            try
            {
                if (_portName.StartsWith("/"))
                {
                    SetRaw(_portName);
                    _reader = new FileStream(_portName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                    _writer = new FileStream(_portName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                    // Mono's FileStream finalizer throws on a closed tty; the handles close with the process.
                    GC.SuppressFinalize(_reader);
                    GC.SuppressFinalize(_writer);
                }
                else
                {
                    _port = new SerialPort(_portName, _baudRate, _parity, _dataBits, _stopBits);
                    _port.Open();
                    _reader = _writer = _port.BaseStream;
                }
            }
            catch (Exception ex)
            {
                LOG.Write($"Serial port {_portName} not opened: {ex.Message}");
                CloseStreams();
                return false;
            }
            _open = true;
            _thread = new Thread(ReadLoop) { IsBackground = true, Name = "Serial " + _portName };
            _thread.Start();
            return true;
        }

        public bool Close()
        {
            _open = false;
            CloseStreams();
            return true;
        }

        public bool Write(string msg)
        {
            return Write(Encoding.ASCII.GetBytes(msg ?? ""));
        }

        public bool Write(byte[] data)
        {
            if (!_open) return false;
            try
            {
                lock (_writeLock)
                {
                    _writer.Write(data, 0, data.Length);
                    _writer.Flush();
                }
                if (EnableLog) LOG.Write($"{_portName} send: {Show(data)}");
                return true;
            }
            catch (Exception ex)
            {
                OnErrorHappened?.Invoke($"{_portName} write failed: {ex.Message}");
                return false;
            }
        }

        private void ReadLoop()
        {
            var buf = new byte[1024];
            var pending = new List<byte>();
            while (_open)
            {
                int n;
                try
                {
                    n = _reader.Read(buf, 0, buf.Length);
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (_open) OnErrorHappened?.Invoke($"{_portName} read failed: {ex.Message}");
                    break;
                }
                if (n <= 0)
                {
                    Thread.Sleep(20);
                    continue;
                }
                for (int i = 0; i < n; i++) pending.Add(buf[i]);

                if (_newLine.Length == 0)
                {
                    Deliver(pending.ToArray());
                    pending.Clear();
                    continue;
                }
                int end;
                while ((end = IndexOf(pending, _newLine)) >= 0)
                {
                    int len = end + _newLine.Length;
                    var frame = pending.GetRange(0, len).ToArray();
                    pending.RemoveRange(0, len);
                    Deliver(frame);
                }
                if (pending.Count > 65536) pending.Clear();
            }
        }

        private void Deliver(byte[] frame)
        {
            if (EnableLog) LOG.Write($"{_portName} receive: {Show(frame)}");
            try
            {
                if (_asciiMode)
                    OnDataChanged?.Invoke(Encoding.ASCII.GetString(frame));
                else
                    OnBinaryDataChanged?.Invoke(frame);
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }

        internal static int IndexOf(List<byte> data, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Count; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        private string Show(byte[] data) => _asciiMode
            ? Encoding.ASCII.GetString(data).Replace("\r", "\\r").Replace("\n", "\\n")
            : BitConverter.ToString(data);

        private void CloseStreams()
        {
            try { _port?.Close(); } catch { }
            try { if (_port == null) _reader?.Dispose(); } catch { }
            try { if (_port == null) _writer?.Dispose(); } catch { }
            _port = null;
            _reader = _writer = null;
        }

        /// <summary>A tty file is put in raw mode without echo, as a serial line is.</summary>
        private static void SetRaw(string path)
        {
            try
            {
                var p = Process.Start(new ProcessStartInfo("stty", $"-F {path} raw -echo")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                });
                p?.WaitForExit(2000);
            }
            catch
            {
                // stty missing: the tty keeps its settings
            }
        }
    }
}
