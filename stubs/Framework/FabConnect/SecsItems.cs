// Stand-in for the missing SECS/GEM library (FabConnect): SECS-II data items and messages.
// SECsDataItem is a tree of named items; Encode/Decode turn it into the SECS-II wire form
// (format byte, length bytes, big-endian values) and back; ToSml prints it readably.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FabConnect.SecsGemInterface.Common
{
    /// <summary>SECS-II item formats of a data item.</summary>
    public enum SECsFormat
    {
        List, BinaryItem, Boolean, ASCII,
        OneByteInteger, TwoByteInteger, FourByteInteger, EightByteInteger,
        OneByteUInteger, TwoByteUInteger, FourByteUInteger, EightByteUInteger,
        FourByteFloat, EightByteFloat
    }

    /// <summary>Value types of model variables (ClusterGemModel.xml "format" attribute).</summary>
    public enum SECSFormats { List, Binary, Boolean, ASCII, I1, I2, I4, I8, U1, U2, U4, U8, F4, F8 }

    public enum AttributeType { SV, DV, EC }

    public class SECsEventArgs : EventArgs { }

    public class SECsPrimaryInEventArgs : EventArgs
    {
        public SECsMessage Inputs { get; internal set; }
        public uint TransactionID { get; internal set; }
    }

    public delegate void SECsEventHandler(object sender, SECsEventArgs e);
    public delegate void SECsPrimaryInEventHandler(object sender, SECsPrimaryInEventArgs e);
    public delegate bool SECsTransactionHandler(SECsTransaction transaction);

    public class SECsTransaction
    {
        public SECsMessage Primary { get; internal set; }
        public uint Id { get; internal set; }
    }

    /// <summary>A SECS-II message: stream, function, wait bit and a root item holding the body item(s).</summary>
    public class SECsMessage
    {
        public SECsMessage(int stream, int function, bool wbit)
        {
            Stream = stream; Function = function; WBit = wbit;
        }

        public int Stream { get; set; }
        public int Function { get; set; }
        public bool WBit { get; set; }
        /// <summary>Container: its children are the message body (normally one item).</summary>
        public SECsDataItem DataItem { get; set; } = new SECsDataItem(SECsFormat.List);

        public byte[] EncodeBody() => DataItem.EncodeChildren();

        public static SECsMessage Decode(int stream, int function, bool wbit, byte[] body)
        {
            var m = new SECsMessage(stream, function, wbit);
            m.DataItem = SECsDataItem.DecodeChildren(body);
            return m;
        }

        public override string ToString()
        {
            var sb = new StringBuilder($"S{Stream}F{Function}{(WBit ? " W" : "")}");
            foreach (var i in DataItem.Items) sb.Append('\n').Append(i.ToSml(0));
            return sb.ToString();
        }
    }

    public class SECsDataItem
    {
        private static readonly (SECsFormat f, int code, string sml, Type t, int size)[] Table =
        {
            (SECsFormat.List, 0x00, "L", null, 0),
            (SECsFormat.BinaryItem, 0x08, "B", typeof(byte), 1),
            (SECsFormat.Boolean, 0x09, "BOOLEAN", typeof(bool), 1),
            (SECsFormat.ASCII, 0x10, "A", typeof(string), 1),
            (SECsFormat.EightByteInteger, 0x18, "I8", typeof(long), 8),
            (SECsFormat.OneByteInteger, 0x19, "I1", typeof(sbyte), 1),
            (SECsFormat.TwoByteInteger, 0x1A, "I2", typeof(short), 2),
            (SECsFormat.FourByteInteger, 0x1C, "I4", typeof(int), 4),
            (SECsFormat.EightByteFloat, 0x20, "F8", typeof(double), 8),
            (SECsFormat.FourByteFloat, 0x24, "F4", typeof(float), 4),
            (SECsFormat.EightByteUInteger, 0x28, "U8", typeof(ulong), 8),
            (SECsFormat.OneByteUInteger, 0x29, "U1", typeof(byte), 1),
            (SECsFormat.TwoByteUInteger, 0x2A, "U2", typeof(ushort), 2),
            (SECsFormat.FourByteUInteger, 0x2C, "U4", typeof(uint), 4),
        };

        private readonly List<SECsDataItem> _items = new List<SECsDataItem>();
        private object _value; // string (A) or an array of the element type

        public SECsDataItem(SECsFormat format)
        {
            Format = format;
            _value = format == SECsFormat.ASCII ? (object)"" : format == SECsFormat.List ? null : Array.CreateInstance(Row(format).t, 0);
        }

        public SECsDataItem(string name, object value, SECsFormat format) : this(format)
        {
            Name = name;
            if (format != SECsFormat.List) _value = Convert(value, format);
        }

        public string Name { get; set; }
        public SECsFormat Format { get; }
        public IList<SECsDataItem> Items => _items;

        /// <summary>List: number of items; otherwise number of elements (bytes for A).</summary>
        public int Count => Format == SECsFormat.List ? _items.Count : Format == SECsFormat.ASCII ? ((string)_value).Length : ((Array)_value).Length;

        /// <summary>A: string; B: byte[]; other formats: the single element, or the array if not one element; L: null.</summary>
        public object Value
        {
            get
            {
                if (Format == SECsFormat.List || Format == SECsFormat.ASCII || Format == SECsFormat.BinaryItem) return _value;
                var a = (Array)_value;
                return a.Length == 1 ? a.GetValue(0) : a;
            }
        }

        public SECsDataItem this[int index] => _items[index];

        public SECsDataItem this[string name]
        {
            get
            {
                var item = _items.FirstOrDefault(i => i.Name == name);
                if (item == null) throw new KeyNotFoundException("No item named " + name);
                return item;
            }
        }

        public SECsDataItem AddList()
        {
            var l = new SECsDataItem(SECsFormat.List) { Name = "Ln" };
            _items.Add(l);
            return l;
        }

        public SECsDataItem Add(string name, object value, SECsFormat format)
        {
            var i = format == SECsFormat.List ? new SECsDataItem(SECsFormat.List) { Name = name } : new SECsDataItem(name, value, format);
            _items.Add(i);
            return i;
        }

        public SECsDataItem Add(string name, string value) => Add(name, value, SECsFormat.ASCII);

        public SECsDataItem Add(SECsDataItem item)
        {
            _items.Add(item);
            return item;
        }

        public void Clear() => _items.Clear();

        public SECsDataItem Clone()
        {
            var c = new SECsDataItem(Format) { Name = Name, _value = _value is Array a ? a.Clone() : _value };
            foreach (var i in _items) c._items.Add(i.Clone());
            return c;
        }

        public override string ToString()
        {
            switch (Format)
            {
                case SECsFormat.List: return string.Join(" ", _items.Select(i => i.ToString()));
                case SECsFormat.ASCII: return (string)_value;
                default:
                    return string.Join(" ", ((Array)_value).Cast<object>().Select(o => System.Convert.ToString(o, CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>Readable SML-like text, e.g. &lt;U2 HCACK 0&gt;.</summary>
        public string ToSml(int indent)
        {
            var pad = new string(' ', indent * 2);
            var label = Row(Format).sml + (string.IsNullOrEmpty(Name) || Name == "Ln" ? "" : " " + Name);
            if (Format == SECsFormat.List)
            {
                if (_items.Count == 0) return $"{pad}<{label} [0]>";
                return $"{pad}<{label} [{_items.Count}]\n" + string.Join("\n", _items.Select(i => i.ToSml(indent + 1))) + $"\n{pad}>";
            }
            if (Format == SECsFormat.ASCII) return $"{pad}<{label} \"{((string)_value).Replace("\r", "\\r").Replace("\n", "\\n")}\">";
            if (Format == SECsFormat.BinaryItem) return $"{pad}<{label} {string.Join(" ", ((byte[])_value).Select(b => "0x" + b.ToString("X2")))}>";
            return $"{pad}<{label} {ToString()}>";
        }

        /// <summary>Converts a value (scalar, array or text) to the storage of a format.</summary>
        private static object Convert(object value, SECsFormat format)
        {
            if (format == SECsFormat.ASCII) return value == null ? "" : System.Convert.ToString(value, CultureInfo.InvariantCulture);
            var t = Row(format).t;
            object[] src;
            if (value == null) src = new object[0];
            else if (value is Array arr) src = arr.Cast<object>().ToArray();
            else if (value is string s) src = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            else src = new[] { value };
            var r = Array.CreateInstance(t, src.Length);
            for (int i = 0; i < src.Length; i++)
            {
                object v = src[i];
                if (t == typeof(bool)) v = v is string b ? (b == "1" || b.Equals("true", StringComparison.OrdinalIgnoreCase)) : System.Convert.ToBoolean(v);
                else v = System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
                r.SetValue(v, i);
            }
            return r;
        }

        private static (SECsFormat f, int code, string sml, Type t, int size) Row(SECsFormat f) => Table.First(r => r.f == f);

        #region SECS-II encoding
        public byte[] EncodeChildren()
        {
            var ms = new List<byte>();
            foreach (var i in _items) i.EncodeTo(ms);
            return ms.ToArray();
        }

        private void EncodeTo(List<byte> o)
        {
            var row = Row(Format);
            byte[] data = null;
            int len;
            if (Format == SECsFormat.List) len = _items.Count;
            else
            {
                if (Format == SECsFormat.ASCII) data = Encoding.UTF8.GetBytes((string)_value);
                else data = ((Array)_value).Cast<object>().SelectMany(ElemBytes).ToArray();
                len = data.Length;
            }
            int nb = len > 0xFFFF ? 3 : len > 0xFF ? 2 : 1;
            o.Add((byte)((row.code << 2) | nb));
            for (int i = nb - 1; i >= 0; i--) o.Add((byte)(len >> (8 * i)));
            if (data != null) o.AddRange(data);
            else foreach (var i in _items) i.EncodeTo(o);
        }

        private static byte[] ElemBytes(object v)
        {
            byte[] b;
            switch (v)
            {
                case bool x: return new[] { (byte)(x ? 1 : 0) };
                case byte x: return new[] { x };
                case sbyte x: return new[] { (byte)x };
                case short x: b = BitConverter.GetBytes(x); break;
                case ushort x: b = BitConverter.GetBytes(x); break;
                case int x: b = BitConverter.GetBytes(x); break;
                case uint x: b = BitConverter.GetBytes(x); break;
                case long x: b = BitConverter.GetBytes(x); break;
                case ulong x: b = BitConverter.GetBytes(x); break;
                case float x: b = BitConverter.GetBytes(x); break;
                case double x: b = BitConverter.GetBytes(x); break;
                default: throw new InvalidOperationException("bad element " + v);
            }
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return b;
        }

        /// <summary>Decodes a message body into a root container whose children are the items; lists are named "Ln".</summary>
        public static SECsDataItem DecodeChildren(byte[] body)
        {
            var root = new SECsDataItem(SECsFormat.List);
            int p = 0;
            while (body != null && p < body.Length) root._items.Add(DecodeItem(body, ref p));
            return root;
        }

        private static SECsDataItem DecodeItem(byte[] d, ref int p)
        {
            int fb = d[p++];
            int nb = fb & 3, code = fb >> 2;
            if (nb == 0) throw new FormatException("zero length bytes");
            int len = 0;
            for (int i = 0; i < nb; i++) len = (len << 8) | d[p++];
            var row = Table.FirstOrDefault(r => r.code == code && r.sml != null);
            if (row.sml == null) throw new FormatException("unknown format code " + code);
            var item = new SECsDataItem(row.f);
            if (row.f == SECsFormat.List)
            {
                item.Name = "Ln";
                for (int i = 0; i < len; i++) item._items.Add(DecodeItem(d, ref p));
                return item;
            }
            if (p + len > d.Length || len % row.size != 0) throw new FormatException("bad item length");
            if (row.f == SECsFormat.ASCII) item._value = Encoding.UTF8.GetString(d, p, len);
            else
            {
                var a = Array.CreateInstance(row.t, len / row.size);
                for (int i = 0; i < a.Length; i++)
                {
                    var b = new byte[row.size];
                    Array.Copy(d, p + i * row.size, b, 0, row.size);
                    if (BitConverter.IsLittleEndian) Array.Reverse(b);
                    a.SetValue(FromBytes(b, row.t), i);
                }
                item._value = a;
            }
            p += len;
            return item;
        }

        private static object FromBytes(byte[] b, Type t)
        {
            if (t == typeof(bool)) return b[0] != 0;
            if (t == typeof(byte)) return b[0];
            if (t == typeof(sbyte)) return (sbyte)b[0];
            if (t == typeof(short)) return BitConverter.ToInt16(b, 0);
            if (t == typeof(ushort)) return BitConverter.ToUInt16(b, 0);
            if (t == typeof(int)) return BitConverter.ToInt32(b, 0);
            if (t == typeof(uint)) return BitConverter.ToUInt32(b, 0);
            if (t == typeof(long)) return BitConverter.ToInt64(b, 0);
            if (t == typeof(ulong)) return BitConverter.ToUInt64(b, 0);
            if (t == typeof(float)) return BitConverter.ToSingle(b, 0);
            return BitConverter.ToDouble(b, 0);
        }
        #endregion

        #region item names of known message layouts
        /// <summary>
        /// Names the items of a decoded body after a layout such as "[DATAID,OBJSPEC,RCMD,*[CPNAME,CPVAL]]":
        /// NAME names an item, [a,b] is a list with fixed members, *x a list whose every member is x.
        /// </summary>
        public void ApplyNames(string layout)
        {
            if (string.IsNullOrEmpty(layout) || _items.Count == 0) return;
            int i = 0;
            Apply(_items[0], ParseLayout(layout, ref i));
        }

        private class Layout { public string Name; public List<Layout> Fixed; public Layout Repeat; }

        private static Layout ParseLayout(string s, ref int i)
        {
            var n = new Layout();
            if (i < s.Length && s[i] == '*') { i++; n.Repeat = ParseLayout(s, ref i); return n; }
            if (i < s.Length && s[i] == '[')
            {
                i++;
                n.Fixed = new List<Layout>();
                while (true)
                {
                    n.Fixed.Add(ParseLayout(s, ref i));
                    if (i >= s.Length || s[i++] == ']') break;
                }
                return n;
            }
            int st = i;
            while (i < s.Length && char.IsLetterOrDigit(s[i])) i++;
            n.Name = s.Substring(st, i - st);
            return n;
        }

        private static void Apply(SECsDataItem it, Layout n)
        {
            if (!string.IsNullOrEmpty(n.Name)) it.Name = n.Name;
            if (it.Format != SECsFormat.List) return;
            if (n.Repeat != null) foreach (var c in it._items) Apply(c, n.Repeat);
            else if (n.Fixed != null) for (int k = 0; k < Math.Min(n.Fixed.Count, it._items.Count); k++) Apply(it._items[k], n.Fixed[k]);
        }
        #endregion
    }
}
