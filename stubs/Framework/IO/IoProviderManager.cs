// Stand-in for the missing framework: IoProviderManager builds the IO image from the IO map named in
// IoProviderConfig.xml and starts the IO providers it names (a provider moves the image to and from
// the hardware, or, here, a plant model).
// IoProviderConfig.xml:
//   <IoProviders map="IoMap.xml">            map path relative to the config file's folder
//     <Provider class="Full.Type.Name" assembly="Framework" .../>   the element goes to IIoProvider.Initialize
//   </IoProviders>
// IoMap.xml:
//   <IoMap><Module name="PMA"><DI name="DI_xxx"/>...<DO name=".."/><AI name=".."/><AO name=".."/></Module></IoMap>
// Accessor names are "{Module}.{name}"; DI/DO index n = n-th of its kind in the module; AI/AO index = 2*n
// in one short[] buffer per module and kind (two words per channel).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.RT.Core.IoProviders
{
    public interface IIoProvider
    {
        void Initialize(XmlElement node);
        void Start();
        void Terminate();
    }

    public class IoProviderManager
    {
        private readonly List<IIoProvider> _providers = new List<IIoProvider>();

        public bool Initialize(string xmlPath)
        {
            try
            {
                var cfg = new XmlDocument();
                cfg.Load(xmlPath);
                string map = cfg.DocumentElement.GetAttribute("map");
                if (!string.IsNullOrEmpty(map))
                    LoadMap(Path.Combine(Path.GetDirectoryName(xmlPath), map));

                foreach (XmlElement node in cfg.DocumentElement.SelectNodes("Provider"))
                {
                    string cls = node.GetAttribute("class");
                    Type type = FindType(cls, node.GetAttribute("assembly"));
                    if (type == null)
                    {
                        LOG.Write($"IO provider {cls} not found");
                        continue;
                    }
                    var provider = (IIoProvider)Activator.CreateInstance(type);
                    provider.Initialize(node);
                    provider.Start();
                    _providers.Add(provider);
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                return false;
            }
            return true;
        }

        public void Terminate()
        {
            foreach (var p in _providers)
            {
                try { p.Terminate(); } catch (Exception ex) { LOG.Write(ex); }
            }
            _providers.Clear();
        }

        private static void LoadMap(string mapFile)
        {
            var doc = new XmlDocument();
            doc.Load(mapFile);
            foreach (XmlElement mod in doc.DocumentElement.SelectNodes("Module"))
            {
                string m = mod.GetAttribute("name");
                var di = mod.SelectNodes("DI").Cast<XmlElement>().Select(e => e.GetAttribute("name")).ToList();
                var dout = mod.SelectNodes("DO").Cast<XmlElement>().Select(e => e.GetAttribute("name")).ToList();
                var ai = mod.SelectNodes("AI").Cast<XmlElement>().Select(e => e.GetAttribute("name")).ToList();
                var ao = mod.SelectNodes("AO").Cast<XmlElement>().Select(e => e.GetAttribute("name")).ToList();

                var diBuf = new bool[di.Count];
                for (int i = 0; i < di.Count; i++) IO.DI.Add($"{m}.{di[i]}", new DIAccessor($"{m}.{di[i]}", i, diBuf));
                var doBuf = new bool[dout.Count];
                for (int i = 0; i < dout.Count; i++) IO.DO.Add($"{m}.{dout[i]}", new DOAccessor($"{m}.{dout[i]}", i, doBuf));
                var aiBuf = new short[2 * ai.Count];
                for (int i = 0; i < ai.Count; i++) IO.AI.Add($"{m}.{ai[i]}", new AIAccessor($"{m}.{ai[i]}", 2 * i, aiBuf));
                var aoBuf = new short[2 * ao.Count];
                for (int i = 0; i < ao.Count; i++) IO.AO.Add($"{m}.{ao[i]}", new AOAccessor($"{m}.{ao[i]}", 2 * i, aoBuf));
            }
        }

        internal static Type FindType(string name, string assembly = null)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Type t = null;
            if (!string.IsNullOrEmpty(assembly))
                t = Type.GetType($"{name}, {assembly}", false);
            if (t != null) return t;
            var all = new List<Type>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { all.AddRange(asm.GetTypes()); }
                catch (System.Reflection.ReflectionTypeLoadException e) { all.AddRange(e.Types.Where(x => x != null)); }
                catch (Exception) { }
            }
            return all.FirstOrDefault(x => x.FullName == name) ?? all.FirstOrDefault(x => x.Name == name && !x.IsAbstract);
        }
    }
}
