// Stand-in for the missing framework: wafer tracking. Each station (module) subscribes a number of
// wafer slots; every slot holds a WaferInfo (empty or not). Wafers are created when a cassette is
// mapped (or by the operator), moved when the robot hands them over, and deleted when a cassette
// leaves. The slot contents are written to WaferData.xml in the program folder after each change
// and read back at start, so wafers stay known across a restart. Wafer life is also recorded in
// the database (wafer_data) when it is connected.
// The fixed stations of this tool are subscribed at Initialize (LoadPort1/2: 25 slots, Robot: 2
// blades, Aligner1/2 and Cooling1/2: 1 slot); chambers subscribe themselves (SubscribeLocation).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.SubstrateTrackings
{
    public class WaferManager : Singleton<WaferManager>
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ModuleName, WaferInfo[]> _locations = new Dictionary<ModuleName, WaferInfo[]>();
        // wafers read from the file for stations not subscribed yet
        private readonly Dictionary<ModuleName, Dictionary<int, WaferInfo>> _pending = new Dictionary<ModuleName, Dictionary<int, WaferInfo>>();
        private string _file;

        public void Initialize()
        {
            _file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WaferData.xml");
            Load();
            SubscribeLocation(ModuleName.LoadPort1, 25);
            SubscribeLocation(ModuleName.LoadPort2, 25);
            SubscribeLocation(ModuleName.Robot, 2);
            SubscribeLocation(ModuleName.Aligner1, 1);
            SubscribeLocation(ModuleName.Aligner2, 1);
            SubscribeLocation(ModuleName.Cooling1, 1);
            SubscribeLocation(ModuleName.Cooling2, 1);
        }

        /// <summary>Makes module a wafer location with slotCount slots (wafers kept from the last run are put back).</summary>
        public void SubscribeLocation(ModuleName module, int slotCount)
        {
            lock (_lock)
            {
                if (_locations.ContainsKey(module))
                    return;
                var slots = new WaferInfo[slotCount];
                for (int i = 0; i < slotCount; i++)
                    slots[i] = NewEmpty(WaferSize.WS0);
                if (_pending.TryGetValue(module, out var kept))
                {
                    foreach (var k in kept.Where(k => k.Key < slotCount))
                        slots[k.Key] = k.Value;
                    _pending.Remove(module);
                }
                _locations[module] = slots;
            }
            DATA.Subscribe("WaferManager." + module, () => Describe(module), SubscriptionAttribute.FLAG.IgnoreSaveDB);
        }

        public bool IsWaferSlotLocationValid(ModuleName module, int slot)
        {
            lock (_lock)
                return TryGetSlots(module, slot, out _);
        }

        /// <summary>The wafer (or empty slot) at module/slot; null for a location that does not exist.</summary>
        public WaferInfo GetWafer(ModuleName module, int slot)
        {
            lock (_lock)
                return TryGetSlots(module, slot, out var s) ? s[slot] : null;
        }

        public WaferInfo[] GetWafers(ModuleName module)
        {
            lock (_lock)
                return _locations.TryGetValue(module, out var s) ? s.ToArray() : new WaferInfo[0];
        }

        public WaferInfo[] GetWaferByProcessJob(string pjName)
        {
            lock (_lock)
                return _locations.Values.SelectMany(s => s).Where(w => !w.IsEmpty && w.ProcessJob != null && w.ProcessJob.Name == pjName).ToArray();
        }

        public bool CheckHasWafer(ModuleName module, int slot)
        {
            var w = GetWafer(module, slot);
            return w != null && !w.IsEmpty;
        }

        public bool CheckHasWafer(string module, int slot) => CheckHasWafer(ModuleHelper.Converter(module), slot);
        public bool CheckHasWafer(ModuleName module, FEMWaferPos pos) => CheckHasWafer(module, (int)pos);
        public bool CheckHasWafer(ModuleName module, SingleWaferPos pos) => CheckHasWafer(module, (int)pos);

        /// <summary>True for an existing slot without a wafer.</summary>
        public bool CheckNoWafer(ModuleName module, int slot)
        {
            var w = GetWafer(module, slot);
            return w != null && w.IsEmpty;
        }

        public bool CheckNoWafer(string module, int slot) => CheckNoWafer(ModuleHelper.Converter(module), slot);
        public bool CheckNoWafer(ModuleName module, FEMWaferPos pos) => CheckNoWafer(module, (int)pos);
        public bool CheckNoWafer(ModuleName module, SingleWaferPos pos) => CheckNoWafer(module, (int)pos);

        /// <summary>True when the slot holds a wafer with that status.</summary>
        public bool CheckWafer(ModuleName module, int slot, WaferStatus status)
        {
            var w = GetWafer(module, slot);
            return w != null && !w.IsEmpty && w.Status == status;
        }

        /// <summary>Puts a new wafer into the slot (its size stays the slot's size); null for an invalid location.</summary>
        public WaferInfo CreateWafer(ModuleName module, int slot, WaferStatus status)
        {
            WaferInfo wafer;
            lock (_lock)
            {
                if (!TryGetSlots(module, slot, out var s))
                {
                    LOG.Write($"WaferManager: cannot create a wafer at {module} slot {slot + 1}, no such location");
                    return null;
                }
                wafer = NewEmpty(s[slot].Size);
                wafer.Status = status == WaferStatus.None ? WaferStatus.Normal : status;
                wafer.InnerId = Guid.NewGuid();
                wafer.OriginStation = (int)module;
                wafer.OriginSlot = slot;
                wafer.WaferOrigin = $"{module}.{slot + 1:D2}";
                s[slot] = wafer;
                Save();
            }
            var carrier = CarrierManager.Instance.GetCarrier(module.ToString());
            WaferDataRecorder.CreateWafer(wafer.InnerId.ToString(), carrier == null ? "" : carrier.InnerId.ToString(), module.ToString(), slot, wafer.WaferOrigin, wafer.Status.ToString());
            return wafer;
        }

        public WaferInfo CreateWafer(ModuleName module, FEMWaferPos pos, WaferStatus status) => CreateWafer(module, (int)pos, status);
        public WaferInfo CreateWafer(ModuleName module, SingleWaferPos pos, WaferStatus status) => CreateWafer(module, (int)pos, status);

        /// <summary>Removes the wafers of count slots from slot on.</summary>
        public void DeleteWafer(ModuleName module, int slot, int count = 1)
        {
            var deleted = new List<WaferInfo>();
            lock (_lock)
            {
                if (!_locations.TryGetValue(module, out var s))
                    return;
                for (int i = Math.Max(0, slot); i < Math.Min(s.Length, slot + count); i++)
                {
                    if (!s[i].IsEmpty)
                        deleted.Add(s[i]);
                    s[i] = NewEmpty(s[i].Size);
                }
                if (deleted.Count > 0)
                    Save();
            }
            foreach (var w in deleted)
                WaferDataRecorder.DeleteWafer(w.InnerId.ToString());
        }

        /// <summary>Moves the wafer from one slot to another (the robot took or delivered it).</summary>
        public void WaferMoved(ModuleName moduleFrom, int slotFrom, ModuleName moduleTo, int slotTo)
        {
            lock (_lock)
            {
                if (!TryGetSlots(moduleFrom, slotFrom, out var src) || !TryGetSlots(moduleTo, slotTo, out var dst))
                {
                    LOG.Write($"WaferManager: invalid wafer move {moduleFrom}.{slotFrom + 1} -> {moduleTo}.{slotTo + 1}");
                    return;
                }
                if (src[slotFrom].IsEmpty)
                {
                    LOG.Write($"WaferManager: no wafer at {moduleFrom} slot {slotFrom + 1} to move to {moduleTo} slot {slotTo + 1}");
                    return;
                }
                if (!dst[slotTo].IsEmpty)
                {
                    LOG.Write($"WaferManager: {moduleTo} slot {slotTo + 1} already holds a wafer, move from {moduleFrom} slot {slotFrom + 1} not tracked");
                    return;
                }
                var wafer = src[slotFrom];
                src[slotFrom] = NewEmpty(wafer.Size);
                dst[slotTo] = wafer;
                Save();
            }
            LOG.Write($"Wafer moved {moduleFrom}.{slotFrom + 1} -> {moduleTo}.{slotTo + 1}", 2);
        }

        public void UpdateWaferLotId(ModuleName module, int slot, string lotId)
        {
            Update(module, slot, w => w.LotId = lotId);
        }

        public void UpdateWaferProcessStatus(ModuleName module, int slot, EnumWaferProcessStatus status)
        {
            var w = Update(module, slot, x => x.ProcessState = status);
            if (w != null && !w.IsEmpty)
                WaferDataRecorder.SetWaferProcessStatus(w.InnerId.ToString(), status.ToString());
        }

        /// <summary>Sets the size of the slot (also of an empty slot: a wafer created there later gets it).</summary>
        public void UpdateWaferSize(ModuleName module, int slot, WaferSize size)
        {
            Update(module, slot, w => w.Size = size);
        }

        private WaferInfo Update(ModuleName module, int slot, Action<WaferInfo> change)
        {
            lock (_lock)
            {
                var w = GetWafer(module, slot);
                if (w == null)
                    return null;
                change(w);
                Save();
                return w;
            }
        }

        /// <summary>The slots of module when it is a location and slot is one of them (call under _lock).</summary>
        private bool TryGetSlots(ModuleName module, int slot, out WaferInfo[] slots)
        {
            return _locations.TryGetValue(module, out slots) && slot >= 0 && slot < slots.Length;
        }

        private static WaferInfo NewEmpty(WaferSize size)
        {
            var w = new WaferInfo();
            w.Clear();
            w.Size = size;
            return w;
        }

        private string Describe(ModuleName module)
        {
            lock (_lock)
            {
                if (!_locations.TryGetValue(module, out var s)) return "";
                return string.Join(" ", s.Select((w, i) => w.IsEmpty ? $"{i + 1}:-" : $"{i + 1}:{w.WaferOrigin}({w.Status},{w.ProcessState},{w.Size})"));
            }
        }

        private void Save()
        {
            if (_file == null) return;
            try
            {
                var doc = new XmlDocument();
                var root = doc.AppendChild(doc.CreateElement("Wafers"));
                var all = _locations.SelectMany(l => l.Value.Select((w, i) => new { Module = l.Key, Slot = i, Wafer = w }))
                    .Concat(_pending.SelectMany(l => l.Value.Select(p => new { Module = l.Key, Slot = p.Key, Wafer = p.Value })));
                foreach (var x in all)
                {
                    var w = x.Wafer;
                    if (w.IsEmpty && w.Size == WaferSize.WS0) continue;
                    var e = (XmlElement)root.AppendChild(doc.CreateElement("Wafer"));
                    e.SetAttribute("Module", x.Module.ToString());
                    e.SetAttribute("Slot", x.Slot.ToString());
                    e.SetAttribute("Status", w.Status.ToString());
                    e.SetAttribute("ProcessState", w.ProcessState.ToString());
                    e.SetAttribute("Size", w.Size.ToString());
                    e.SetAttribute("InnerId", w.InnerId.ToString());
                    e.SetAttribute("OriginStation", w.OriginStation.ToString());
                    e.SetAttribute("OriginSlot", w.OriginSlot.ToString());
                    e.SetAttribute("WaferOrigin", w.WaferOrigin ?? "");
                    e.SetAttribute("LotId", w.LotId ?? "");
                    e.SetAttribute("SequenceName", w.SequenceName ?? "");
                    e.SetAttribute("NextSequenceStep", w.NextSequenceStep.ToString());
                }
                string tmp = _file + ".tmp";
                doc.Save(tmp);
                File.Copy(tmp, _file, true);
                File.Delete(tmp);
            }
            catch (Exception ex)
            {
                LOG.Write("WaferManager: cannot save " + _file + ": " + ex.Message);
            }
        }

        private void Load()
        {
            if (!File.Exists(_file)) return;
            try
            {
                var doc = new XmlDocument();
                doc.Load(_file);
                foreach (XmlElement e in doc.SelectNodes("/Wafers/Wafer"))
                {
                    var w = new WaferInfo
                    {
                        Status = (WaferStatus)Enum.Parse(typeof(WaferStatus), e.GetAttribute("Status")),
                        ProcessState = (EnumWaferProcessStatus)Enum.Parse(typeof(EnumWaferProcessStatus), e.GetAttribute("ProcessState")),
                        Size = (WaferSize)Enum.Parse(typeof(WaferSize), e.GetAttribute("Size")),
                        InnerId = Guid.Parse(e.GetAttribute("InnerId")),
                        OriginStation = int.Parse(e.GetAttribute("OriginStation")),
                        OriginSlot = int.Parse(e.GetAttribute("OriginSlot")),
                        WaferOrigin = e.GetAttribute("WaferOrigin"),
                        LotId = e.GetAttribute("LotId"),
                        SequenceName = e.GetAttribute("SequenceName"),
                        NextSequenceStep = int.Parse(e.GetAttribute("NextSequenceStep")),
                    };
                    var module = (ModuleName)Enum.Parse(typeof(ModuleName), e.GetAttribute("Module"));
                    if (!_pending.ContainsKey(module)) _pending[module] = new Dictionary<int, WaferInfo>();
                    _pending[module][int.Parse(e.GetAttribute("Slot"))] = w;
                }
            }
            catch (Exception ex)
            {
                LOG.Write("WaferManager: cannot read " + _file + ": " + ex.Message);
            }
        }
    }
}
