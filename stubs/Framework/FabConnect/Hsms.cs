// Stand-in for the missing SECS/GEM library (FabConnect): HSMS framing over one TCP connection.
// HsmsLink reads and writes HSMS messages (4-byte length, 10-byte header, body) with the T8
// inter-character timeout, answers linktest.req itself and closes on separate.req. The GEM
// controller (passive side) and the FabHost tool (active side) both use it.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using FabConnect.SecsGemInterface.Common;

namespace FabConnect
{
    public class HsmsMessage
    {
        public const byte Data = 0, SelectReq = 1, SelectRsp = 2, DeselectReq = 3, DeselectRsp = 4,
            LinktestReq = 5, LinktestRsp = 6, RejectReq = 7, SeparateReq = 9;

        public ushort SessionId;
        public byte Stream;     // header byte 2 without the W bit (status / stype byte for control)
        public byte Function;   // header byte 3 (reason / status for control)
        public bool WBit;
        public byte PType;
        public byte SType;
        public uint SystemBytes;
        public byte[] Body = new byte[0];

        public static HsmsMessage Control(byte stype, uint systemBytes, byte b2 = 0, byte b3 = 0)
            => new HsmsMessage { SessionId = 0xFFFF, SType = stype, SystemBytes = systemBytes, Stream = b2, Function = b3 };

        /// <summary>A data message carrying one SECS-II message.</summary>
        public static HsmsMessage DataMessage(ushort sessionId, SECsMessage m, uint systemBytes, bool wBit)
            => new HsmsMessage { SessionId = sessionId, Stream = (byte)m.Stream, Function = (byte)m.Function, WBit = wBit, SystemBytes = systemBytes, Body = m.EncodeBody() };

        public byte[] Header()
        {
            return new byte[]
            {
                (byte)(SessionId >> 8), (byte)SessionId, (byte)((WBit ? 0x80 : 0) | (Stream & 0x7F)), Function, PType, SType,
                (byte)(SystemBytes >> 24), (byte)(SystemBytes >> 16), (byte)(SystemBytes >> 8), (byte)SystemBytes
            };
        }

        public static HsmsMessage Parse(byte[] d)
        {
            return new HsmsMessage
            {
                SessionId = (ushort)((d[0] << 8) | d[1]), WBit = (d[2] & 0x80) != 0, Stream = (byte)(d[2] & 0x7F), Function = d[3],
                PType = d[4], SType = d[5], SystemBytes = (uint)((d[6] << 24) | (d[7] << 16) | (d[8] << 8) | d[9]),
                Body = d.Length > 10 ? Sub(d, 10) : new byte[0]
            };
        }

        private static byte[] Sub(byte[] d, int from)
        {
            var r = new byte[d.Length - from];
            Array.Copy(d, from, r, 0, r.Length);
            return r;
        }
    }

    public class HsmsLink
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();
        private readonly int _t8Ms;
        private volatile bool _closed;

        public HsmsLink(TcpClient client, int t8Ms)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            _t8Ms = Math.Max(100, t8Ms);
        }

        public event Action<HsmsMessage> Received;
        public event Action<HsmsLink, string> Closed;
        public bool IsClosed => _closed;

        public void Start()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "HSMS reader" }.Start();
        }

        public bool Write(HsmsMessage m)
        {
            if (_closed) return false;
            var h = m.Header();
            int len = h.Length + m.Body.Length;
            var buf = new byte[4 + len];
            buf[0] = (byte)(len >> 24); buf[1] = (byte)(len >> 16); buf[2] = (byte)(len >> 8); buf[3] = (byte)len;
            Array.Copy(h, 0, buf, 4, h.Length);
            Array.Copy(m.Body, 0, buf, 14, m.Body.Length);
            try
            {
                lock (_writeLock) _stream.Write(buf, 0, buf.Length);
                return true;
            }
            catch (Exception e)
            {
                Close("write failed: " + e.Message);
                return false;
            }
        }

        public void Close(string reason)
        {
            if (_closed) return;
            _closed = true;
            try { _client.Close(); } catch { }
            Closed?.Invoke(this, reason);
        }

        private void ReadLoop()
        {
            try
            {
                while (!_closed)
                {
                    var l = ReadExact(4);
                    int len = (l[0] << 24) | (l[1] << 16) | (l[2] << 8) | l[3];
                    if (len < 10) throw new IOException("bad HSMS length " + len);
                    var m = HsmsMessage.Parse(ReadExact(len, false));
                    if (m.SType == HsmsMessage.LinktestReq) Write(HsmsMessage.Control(HsmsMessage.LinktestRsp, m.SystemBytes));
                    else if (m.SType == HsmsMessage.SeparateReq) { Close("separate.req received"); return; }
                    else Received?.Invoke(m);
                }
            }
            catch (Exception e)
            {
                Close(e is IOException && e.InnerException is SocketException se && (se.SocketErrorCode == SocketError.TimedOut || se.SocketErrorCode == SocketError.WouldBlock) ? "T8 timeout" : e.Message);
            }
        }

        /// <summary>Reads n bytes; the first byte of a message may wait forever, later bytes only T8.</summary>
        private byte[] ReadExact(int n, bool firstWaits = true)
        {
            var b = new byte[n];
            int got = 0;
            while (got < n)
            {
                _client.ReceiveTimeout = firstWaits && got == 0 ? 0 : _t8Ms;
                int r = _stream.Read(b, got, n - got);
                if (r <= 0) throw new IOException("connection closed by peer");
                got += r;
            }
            return b;
        }
    }
}
