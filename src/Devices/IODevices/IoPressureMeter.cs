/*
 * Reads a pressure gauge as a float packed into two analog-input words. It publishes the value,
 * with its unit and gauge-fail input, through the data center. Monitor, Reset and Terminate do
 * nothing, so the value is decoded afresh each time it is read.
 */
using System;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using System.Xml;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

namespace VirgoRT.Devices.IODevices
{
    /// <summary>
    /// 压力表
    /// </summary>
    public class IoPressureMeter : BaseDevice, IDevice
    {
        private readonly AIAccessor _ai = null;
        private readonly DIAccessor _diGaugeFail = null;
        private SCConfigItem _scProcessPressureOffset;
        private readonly double min = -3276.8; //值对应的压力(torr)，通过量程以及输入输出信号计算出来
        private readonly double max = 29490.3; //值对应的压力(torr)，通过量程以及输入输出信号计算出来

        public enum UnitType
        {
            Torr = 0,
            Pascal = 1,
            Mbar = 2,
            Pascal972B = 3,
            mTorr = 4,
        }

        /// <summary>
        /// 报警
        /// </summary>
        [Subscription("GaugeAlarm")]
        public bool GaugeAlarm
        {
            // When no fail input is configured, this reads as no alarm.
            get { return _diGaugeFail != null ? _diGaugeFail.Value : false; }
        }

        /// <summary>
        /// 配置偏置值
        /// </summary>
        [Subscription("ProcessPressureOffset")]
        public double ProcessPressureOffset
        {
            get
            {
                // The offset comes from a per-module config key, so all gauges of a module share
                // it. It is applied only to the gauge named ProcessGauge.
                if (_scProcessPressureOffset != null)
                    return _scProcessPressureOffset.DoubleValue;
                return 0.0;
            }
        }

        /// <summary>
        /// 反馈值
        /// </summary>
        public double Value
        {
            get
            {
                // The float is rebuilt from the first two bytes of each of the two words. For
                // ProcessGauge, the offset is added and the sum capped at 10000: raw 9995 with
                // offset 10 gives 10000, and with offset -5 gives 9990.
                if (this.Name == "ProcessGauge")
                {
                    byte[] data1 = BitConverter.GetBytes(_ai.Buffer[_ai.Index]);
                    byte[] data2 = BitConverter.GetBytes(_ai.Buffer[_ai.Index + 1]);
                    float rawValue = BitConverter.ToSingle(new byte[4] { data1[0], data1[1], data2[0], data2[1] }, 0);
                    return rawValue + ProcessPressureOffset > 10000 ? 10000 : rawValue + ProcessPressureOffset;
                }
                else
                {
                    byte[] data1 = BitConverter.GetBytes(_ai.Buffer[_ai.Index]);
                    byte[] data2 = BitConverter.GetBytes(_ai.Buffer[_ai.Index + 1]);
                    float rawValue = BitConverter.ToSingle(new byte[4] { data1[0], data1[1], data2[0], data2[1] }, 0);
                    return rawValue;
                }
            }
        }

        public string Unit { get; set; }

        public IoPressureMeter(string module, System.Xml.XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            Unit = node.GetAttribute("unit");

            //AI
            _ai = ParseAiNode("aiValue", node, ioModule);
            //System status
            _diGaugeFail = ParseDiNode("diGaugeFail", node, ioModule);

            _scProcessPressureOffset = SC.GetConfigItem(this.Module + ".ProcessPressureOffset");
            min = 32767 * min / 10;
            max = 32767 * max / 10;
        }

        public bool Initialize()
        {
            // Publishes the bare value on its own key, and a full snapshot on Module.Name that is
            // not saved to the database.
            DATA.Subscribe(Module + "." + Name + ".Value", () => Value);
            DATA.Subscribe(Module + "." + Name, () =>
            {
                AITPressureMeterData data = new AITPressureMeterData
                {
                    DeviceName = Name,
                    DeviceSchematicId = this.DeviceID,
                    DisplayName = Display,
                    FeedBack = Value,
                    Unit = this.Unit,
                    GaugeAlarm = GaugeAlarm,
                    FormatString = "F1",
                };

                return data;
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        public void Terminate()
        {
        }

        public void Monitor()
        {
        }

        public void Reset()
        {
        }
    }
}
