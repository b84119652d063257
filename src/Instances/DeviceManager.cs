/*
 * Builds the device set for each installed process module at startup and routes DeviceOperation
 * requests to those devices. Initialize runs InitPM for PMA and PMB when their install flags are
 * set, adds a signal tower, then subscribes Invoke. InitPM passes the shared model file to the
 * base Initialize overload, then adds drivers chosen from the module's config keys and sets the
 * pin wafer sizes. Invoke later turns operation arguments into a DEVICE.Do call named
 * module.operation.
 */
using System;
using System.IO;
using Torrozo.Core.Common;
using VirgoRT.Devices;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.RT.Device.Custom;
using MECF.Framework.Common.Equipment;

namespace VirgoRT.Instances
{
    public class DeviceManager : DeviceManagerBase
    {
        /// <summary>
        /// Built once in the constructor under the application base directory and reused for every
        /// module.
        /// </summary>
        private readonly string device_model_file;
        /// <summary>
        /// Read from System-level keys, so each InitPM call writes the same values again; with no
        /// PM installed they are never set here.
        /// </summary>
        public WaferSize SmallPinWaferSize { get; set; }
        public WaferSize MediumPinWaferSize { get; set; }
        public WaferSize BigPinWaferSize { get; set; }

        public DeviceManager()
        {
            device_model_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config\\", "DeviceModelVirgo.xml");
        }

        public override bool Initialize()
        {
            // With both flags false no PM devices are added, but the signal tower and the
            // subscription still are.
            if (SC.GetValue<bool>("System.PMAIsInstalled"))
                InitPM(ModuleName.PMA);

            if (SC.GetValue<bool>("System.PMBIsInstalled"))
                InitPM(ModuleName.PMB);

            AddCustomModuleDevice(new VirgoSignalTower("System", "SignalTower"));

            OP.Subscribe("DeviceOperation", Invoke);

            return true;
        }

        private void InitPM(ModuleName mod)
        {
            Initialize(device_model_file, "Virgo", mod, mod.ToString());

            // Each optional driver needs a matching CommunicationType and MFG pair, plus an enable
            // flag for all but this RF generator; any other combination adds nothing.
            if ((SC.GetValue<int>($"{mod}.Rf.CommunicationType") == 1) && (SC.GetValue<int>($"{mod}.Rf.MFG") == 1))
            {
                AddCustomModuleDevice(new AdTecGenerator(mod, "Rf"));
            }
            // Bias RF picks its driver by the pair: 2 and 2 adds a CometRF at the configured IP
            // address, 1 and 1 adds an AdTec generator.
            if (SC.GetValue<bool>($"{mod}.BiasRf.EnableBiasRF") && SC.GetValue<int>($"{mod}.BiasRf.CommunicationType") == 2 && SC.GetValue<int>($"{mod}.BiasRf.MFG") == 2)
            {
                AddCustomModuleDevice(new CometRF(mod, SC.GetStringValue($"{mod}.BiasRf.IPAddress")));
            }
            if (SC.GetValue<bool>($"{mod}.BiasRf.EnableBiasRF") && SC.GetValue<int>($"{mod}.BiasRf.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.BiasRf.MFG") == 1)
            {
                AddCustomModuleDevice(new AdTecGenerator(mod, "BiasRf"));
            }
            if (SC.GetValue<bool>($"{mod}.Chiller.EnableChiller") && SC.GetValue<int>($"{mod}.Chiller.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.Chiller.MFG") == 1)
            {
                AddCustomModuleDevice(new SMCChiller(mod, "Chiller"));
            }
            if (SC.GetValue<bool>($"{mod}.GridChiller.EnableChiller") && SC.GetValue<int>($"{mod}.GridChiller.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.GridChiller.MFG") == 1)
            {
                AddCustomModuleDevice(new SMCChiller(mod, "GridChiller"));
            }
            if (SC.GetValue<bool>($"{mod}.match.EnableMatch") && SC.GetValue<int>($"{mod}.match.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.match.MFG") == 1)
            {
                AddCustomModuleDevice(new AdTecMatch(mod, "match"));
            }
            if (SC.GetValue<bool>($"{mod}.BiasMatch.EnableBiasMatch") && SC.GetValue<int>($"{mod}.BiasMatch.CommunicationType") == 1 && SC.GetValue<int>($"{mod}.BiasMatch.MFG") == 1)
            {
                AddCustomModuleDevice(new AdTecMatch(mod, "BiasMatch"));
            }
            // The Kashiyama check below sits outside this block, so MFG 3 adds a KashiyamaPump
            // whatever the communication type.
            if (SC.GetValue<int>($"{mod}.DryPump.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{mod}.DryPump.MFG") == 1)
                {
                    AddCustomModuleDevice(new SkyPump(mod));
                }
                else if (SC.GetValue<int>($"{mod}.DryPump.MFG") == 2)
                {
                    AddCustomModuleDevice(new EdwardsPump(mod));
                }
            }
            if (SC.GetValue<int>($"{mod}.DryPump.MFG") == 3)
                AddCustomModuleDevice(new KashiyamaPump(mod));

            AddCustomDevice(new JetPM(mod));

            SmallPinWaferSize = MapWaferSize(SC.GetValue<int>("System.SmallWafer"));
            MediumPinWaferSize = MapWaferSize(SC.GetValue<int>("System.MidWafer"));
            BigPinWaferSize = MapWaferSize(SC.GetValue<int>("System.BigWafer"));

            if (SC.GetValue<bool>($"{mod}.EPD.IsEnabled") && SC.GetValue<bool>("System.SetUp.EPDInstalled"))
            {
                AddCustomModuleDevice(new EPDDevice(mod.ToString(), "EPD"));
            }
        }

        /// <summary>
        /// 8 gives WS8, while any value other than 3, 4, 6 or 8, such as 5 or 0, gives WS0.
        /// </summary>
        private WaferSize MapWaferSize(int value)
        {
            switch (value)
            {
                case 3:
                    return WaferSize.WS3;
                case 4:
                    return WaferSize.WS4;
                case 6:
                    return WaferSize.WS6;
                case 8:
                    return WaferSize.WS8;
                default:
                    return WaferSize.WS0;
            }
        }

        /// <summary>
        /// Needs at least the module and operation names in args; remaining entries are passed on
        /// as strings. For {"PMA", "SetPower", 500} it calls DEVICE.Do with "PMA.SetPower" and the
        /// single parameter "500", and returns true whatever the device does.
        /// </summary>
        private bool Invoke(string arg1, object[] args)
        {
            string module = (string)args[0];
            string operation = (string)args[1];
            var paramArray = new object[args.Length - 2];
            for (int i = 2; i < args.Length; i++)
                paramArray[i - 2] = args[i].ToString();

            DEVICE.Do($"{module}.{operation}", 0, true, paramArray);
            return true;
        }
    }
}
