/*
 * Wraps one analog input and one analog output taken from an XML device node, and SetMessager
 * writes a float value to that output. Initialize always succeeds, and the monitor, terminate and
 * reset steps do nothing.
 */
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Device;
using System.IO.Ports;
using System.Xml;
using Torrozo.Core.Util;
using Torrozo.Core.RT.DataCenter;

namespace VirgoRT.Devices.IODevices
{
    public class IoMessage : BaseDevice, IDevice
    {
        private readonly AIAccessor _ai;
        private readonly AOAccessor _ao;

        public IoMessage(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            // Both accessors are parsed from the node's "ai" and "ao" entries against the given
            // ioModule, which may be empty.
            _ai = ParseAiNode("ai", node, ioModule);
            _ao = ParseAoNode("ao", node, ioModule);
        }

        public void SetMessager(float fValue)
        {
            _SetRealFloat(_ao, fValue);
        }

        public bool Initialize()
        {
            return true;
        }

        public void Monitor()
        {
        }

        public void Terminate()
        {
        }

        public void Reset()
        {
        }
    }
}
