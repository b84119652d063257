// Stand-in for the missing framework: carrier (cassette) tracking. A carrier is created at a load
// port when a cassette arrives and deleted when it leaves; lots and process jobs refer to its
// InnerId. Carriers present are kept in CarrierData.xml in the program folder across a restart,
// and their load/unload is recorded in the database (carrier_data) when it is connected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using MECF.Framework.Common.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.SubstrateTrackings
{
    public class CarrierInfo
    {
        public Guid InnerId { get; set; }
        public string Module { get; set; }
        public DateTime LoadTime { get; set; }
    }

    public class CarrierManager : Singleton<CarrierManager>
    {
        private readonly object _lock = new object();
        private Dictionary<string, CarrierInfo> _carriers;
        private readonly string _file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CarrierData.xml");

        /// <summary>The carrier at the module; null when there is none.</summary>
        public CarrierInfo GetCarrier(string module)
        {
            lock (_lock)
                return Carriers.TryGetValue(module ?? "", out var c) ? c : null;
        }

        public void CreateCarrier(string module)
        {
            var c = new CarrierInfo { InnerId = Guid.NewGuid(), Module = module, LoadTime = DateTime.Now };
            lock (_lock)
            {
                Carriers[module] = c;
                Save();
            }
            CarrierDataRecorder.Loaded(c.InnerId.ToString(), module);
        }

        public void DeleteCarrier(string module)
        {
            CarrierInfo c;
            lock (_lock)
            {
                if (!Carriers.TryGetValue(module ?? "", out c))
                    return;
                Carriers.Remove(module);
                Save();
            }
            CarrierDataRecorder.Unloaded(c.InnerId.ToString());
        }

        private Dictionary<string, CarrierInfo> Carriers
        {
            get
            {
                if (_carriers == null)
                {
                    _carriers = new Dictionary<string, CarrierInfo>();
                    try
                    {
                        if (File.Exists(_file))
                        {
                            var doc = new XmlDocument();
                            doc.Load(_file);
                            foreach (XmlElement e in doc.SelectNodes("/Carriers/Carrier"))
                                _carriers[e.GetAttribute("Module")] = new CarrierInfo
                                {
                                    Module = e.GetAttribute("Module"),
                                    InnerId = Guid.Parse(e.GetAttribute("InnerId")),
                                    LoadTime = DateTime.Parse(e.GetAttribute("LoadTime")),
                                };
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Write("CarrierManager: cannot read " + _file + ": " + ex.Message);
                    }
                }
                return _carriers;
            }
        }

        private void Save()
        {
            try
            {
                var doc = new XmlDocument();
                var root = doc.AppendChild(doc.CreateElement("Carriers"));
                foreach (var c in _carriers.Values)
                {
                    var e = (XmlElement)root.AppendChild(doc.CreateElement("Carrier"));
                    e.SetAttribute("Module", c.Module);
                    e.SetAttribute("InnerId", c.InnerId.ToString());
                    e.SetAttribute("LoadTime", c.LoadTime.ToString("o"));
                }
                doc.Save(_file);
            }
            catch (Exception ex)
            {
                LOG.Write("CarrierManager: cannot save " + _file + ": " + ex.Message);
            }
        }
    }
}
