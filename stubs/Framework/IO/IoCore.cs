// Stand-in for the missing framework: the IO image and its accessors.
// Every DI/DO/AI/AO named in the IO map (loaded by IoProviderManager) gets an accessor, reachable as
// IO.DI["PMA.DI_xxx"] (null if unknown). DI/DO hold bools; AI/AO hold 16-bit words in one buffer per
// module, two words per channel (Index = 2*n), so a float can sit in Buffer[Index] (low 16 bits) and
// Buffer[Index+1] (high 16 bits). DOAccessor.SetValue/Check apply the interlock rules that
// IoManager loads from Interlock.Virgo.xml.
// The types live in Torrozo.Core.RT.IOCore, the namespace every caller imports.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Torrozo.Core.RT.IOCore
{
    public class IoTable<T> where T : class
    {
        private readonly ConcurrentDictionary<string, T> _items = new ConcurrentDictionary<string, T>();

        public T this[string name] => name != null && _items.TryGetValue(name, out var v) ? v : null;

        /// <summary>All accessors of this kind, for IO providers.</summary>
        public IEnumerable<T> Items => _items.Values;

        internal void Add(string name, T item) => _items[name] = item;
    }

    public static class IO
    {
        public static readonly IoTable<DIAccessor> DI = new IoTable<DIAccessor>();
        public static readonly IoTable<DOAccessor> DO = new IoTable<DOAccessor>();
        public static readonly IoTable<AIAccessor> AI = new IoTable<AIAccessor>();
        public static readonly IoTable<AOAccessor> AO = new IoTable<AOAccessor>();
    }

    public class DIAccessor
    {
        private readonly bool[] _buffer;
        public string Name { get; }
        public int Index { get; }
        public bool Value { get => _buffer[Index]; set => _buffer[Index] = value; }

        internal DIAccessor(string name, int index, bool[] buffer) { Name = name; Index = index; _buffer = buffer; }
    }

    public class DOAccessor
    {
        private readonly bool[] _buffer;
        public string Name { get; }
        public int Index { get; }

        /// <summary>Raw output, set without interlock check.</summary>
        public bool Value { get => _buffer[Index]; set => _buffer[Index] = value; }

        internal DOAccessor(string name, int index, bool[] buffer) { Name = name; Index = index; _buffer = buffer; }

        public bool Check(bool value, out string reason)
        {
            return MECF.Framework.Common.IOCore.IoManager.CheckInterlock(Name, value, out reason);
        }

        public bool SetValue(bool value, out string reason)
        {
            if (!Check(value, out reason))
                return false;
            Value = value;
            return true;
        }
    }

    public class AIAccessor
    {
        public string Name { get; }
        public int Index { get; }
        public short[] Buffer { get; }
        public short Value { get => Buffer[Index]; set => Buffer[Index] = value; }

        internal AIAccessor(string name, int index, short[] buffer) { Name = name; Index = index; Buffer = buffer; }
    }

    public class AOAccessor
    {
        public string Name { get; }
        public int Index { get; }
        public short[] Buffer { get; }
        public short Value { get => Buffer[Index]; set => Buffer[Index] = value; }

        internal AOAccessor(string name, int index, short[] buffer) { Name = name; Index = index; Buffer = buffer; }
    }
}
