// Stand-in for the missing framework: DeviceManagerBase creates the devices of a device model file and
// keeps every device added, in order (DeviceEntityT initializes and monitors them in that order).
//
// Device model file format (Config/DeviceModelVirgo.xml):
//   <DeviceModelDefine type="Virgo">
//     <Module name="PMA">                         one per module; Initialize(file, type, module, ioModule) reads this one
//       <Valves>                                  any grouping elements (elements without an "id" attribute)
//         <IoValve id="ValveSoftPumping" display="Soft pumping valve" schematicId="V1" doOpen="DO_x" diOpen="DI_y"/>
//       </Valves>
//       <IoPressureMeter classType="VirgoRT.Devices.IODevices.IoPressureMeter" id="ProcessGauge" ... />
//     </Module>
//   </DeviceModelDefine>
// - Every element with an "id" attribute is a device. Its class is named by the "classType" attribute
//   (full type name) or else by the element name (simple or full type name), searched in all loaded
//   assemblies; the class needs a constructor (string module, XmlElement node, string ioModule).
// - It is registered in DEVICE as "{module}.{id}". Devices are created in document order, so a device
//   that refers to others (IoGasStick downvalve/mfc, IoPressureControl tv/...Meter) must come after them.
// - IO attributes (di*/do*/ai*/ao*) hold IO names without module: the device reads IO "{ioModule}.{value}".
// - sc* attributes name config keys (full, or under the module).
// - Framework units (namespace Torrozo.Core.RT.Device.Unit):
//     IoValve  id, doOpen (output), diOpen (optional open feedback; without it the output is the status)
//     IoSensor id, di
//     IoLid    id, diON, diOFF
//     IoRf     id, doPowerOn, aoPower, aiForwardPower, aiReflectPower, diInterlock (all optional; floats in two words)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Device
{
    public class DeviceManagerBase
    {
        private readonly List<IDevice> _devices = new List<IDevice>();
        private static List<Type> _types;

        /// <summary>Every device added so far, in order.</summary>
        public IList<IDevice> Devices
        {
            get { lock (_devices) return _devices.ToList(); }
        }

        public virtual bool Initialize()
        {
            return true;
        }

        /// <summary>
        /// Creates the devices of `module` (a module name or enum) from the model file.
        /// </summary>
        public bool Initialize(string modelFile, string type, object module, string ioModule)
        {
            string mod = module.ToString();
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(modelFile);
            }
            catch (Exception ex)
            {
                LOG.Write($"Device model {modelFile} not loaded: {ex.Message}");
                return false;
            }

            var root = doc.DocumentElement;
            if (root.HasAttribute("type") && !string.IsNullOrEmpty(type) && root.GetAttribute("type") != type)
                LOG.Write($"Device model {modelFile} is of type {root.GetAttribute("type")}, not {type}");

            bool ok = true;
            foreach (XmlElement m in root.SelectNodes("Module"))
            {
                if (m.GetAttribute("name") != mod) continue;
                foreach (XmlNode n in m.SelectNodes(".//*[@id]"))
                {
                    var node = (XmlElement)n;
                    string cls = node.HasAttribute("classType") ? node.GetAttribute("classType") : node.Name;
                    string id = node.GetAttribute("id");
                    Type t = FindDeviceType(cls);
                    if (t == null)
                    {
                        LOG.Write($"Device {mod}.{id}: class {cls} not found");
                        ok = false;
                        continue;
                    }
                    try
                    {
                        object dev = Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null, new object[] { mod, node, ioModule }, null);
                        Register($"{mod}.{id}", dev);
                    }
                    catch (Exception ex)
                    {
                        LOG.Write($"Device {mod}.{id} ({cls}) not created: {(ex as TargetInvocationException)?.InnerException ?? ex}");
                        ok = false;
                    }
                }
            }
            return ok;
        }

        /// <summary>Adds a device registered as "{Module}.{Name}".</summary>
        public void AddCustomModuleDevice(BaseDevice device)
        {
            Register($"{device.Module}.{device.Name}", device);
        }

        /// <summary>Adds a device registered as "{Name}".</summary>
        public void AddCustomDevice(BaseDevice device)
        {
            Register(device.Name, device);
        }

        /// <summary>Registers the device in DEVICE under `name` and adds it to Devices if it is an IDevice.</summary>
        private void Register(string name, object device)
        {
            DEVICE.AddDevice(name, device);
            if (device is IDevice d)
                lock (_devices) _devices.Add(d);
        }

        public virtual void Terminate()
        {
            foreach (var d in Devices)
            {
                try { d.Terminate(); }
                catch (Exception ex) { LOG.Write(ex); }
            }
        }

        private static Type FindDeviceType(string name)
        {
            if (_types == null)
            {
                var all = new List<Type>();
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { all.AddRange(asm.GetTypes()); }
                    catch (ReflectionTypeLoadException e) { all.AddRange(e.Types.Where(x => x != null)); }
                    catch (Exception) { }
                }
                _types = all;
            }
            // Matches by name first: other types (e.g. WPF ones under Mono) may not load their members.
            var byName = _types.Where(x => x.FullName == name).Concat(_types.Where(x => x.Name == name));
            return byName.FirstOrDefault(x =>
            {
                try
                {
                    return x.IsClass && !x.IsAbstract && x.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new[] { typeof(string), typeof(XmlElement), typeof(string) }, null) != null;
                }
                catch (Exception) { return false; }
            });
        }
    }
}
