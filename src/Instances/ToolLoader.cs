/*
 * Starts and stops the runtime's framework services in a fixed order. Initialize brings up
 * logging, configuration and the PostgreSQL database first, then events, operations, system
 * config, data, recipes, I/O, wafers, accounts, devices, FaManager and data collection, registers
 * three backend views, starts routing and forwards fired events to FaManager. Terminate shuts down
 * a subset of these, devices first and the log and database managers last.
 */
using Torrozo.Common.Util;
using Torrozo.Core.RT.ConfigCenter;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DataCollection;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;
using Torrozo.Core.WCF;
using MECF.Framework.Common.Account;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.SCCore;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.Core.Applications;
using MECF.Framework.RT.Core.Backend;
using MECF.Framework.RT.Core.IoProviders;
using VirgoRT.HostWrapper;
using VirgoRT.Modules;
using VirgoRT.Modules.PMs;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace VirgoRT.Instances
{
    class ToolLoader : IRtLoader
    {
        public void Initialize()
        {
            Singleton<LogManager>.Instance.Initialize();
            Singleton<ConfigManager>.Instance.Initialize();
            // The connection string comes from the PostgreSQL entry in the application config; if
            // that entry is absent, reading ConnectionString throws before any later manager
            // starts.
            Singleton<DatabaseManager>.Instance.Initialize(ConfigurationManager.ConnectionStrings["PostgreSQL"].ConnectionString,
                "virgodb", PathManager.GetCfgDir() + "DBModel.sql");
            Singleton<EventManager>.Instance.Initialize(PathManager.GetCfgDir() + "EventDefine.xml", true);
            Singleton<OperationManager>.Instance.Initialize();
            Singleton<SystemConfigManager>.Instance.Initialize(PathManager.GetCfgDir() + "System.sccfg");
            Singleton<DataManager>.Instance.Initialize();
            Singleton<RecipeFileManager>.Instance.Initialize(new VirgoRecipeFileContext(), new VirgoSequenceFileContext(), true);
            Singleton<IoProviderManager>.Instance.Initialize(PathManager.GetCfgDir() + "IoProviderConfig.xml");
            Singleton<IoManager>.Instance.Initialize(PathManager.GetCfgDir() + "Interlock.Virgo.xml");
            Singleton<WaferManager>.Instance.Initialize();
            Singleton<AccountExManager>.Instance.Initialize(true);
            // DeviceManager.Initialize reads settings through SC and subscribes to
            // OperationManager, so it runs after the system config and operation managers; the
            // device entity starts right after it.
            Singleton<DeviceManager>.Instance.Initialize();
            Singleton<DeviceEntity>.Instance.Initialize();
            Singleton<FaManager>.Instance.Initialize();
            Singleton<DataCollectionManager>.Instance.Initialize("virgodb");

            Singleton<RtSystemManager>.Instance.AddCustomBackend("SC", new BackendSCConfigView());
            Singleton<RtSystemManager>.Instance.AddCustomBackend("IO", new IOView());
            Singleton<RtSystemManager>.Instance.AddCustomBackend("FSM", new FSMView());
            Singleton<RouteManager>.Instance.Initialize();
            // Subscribed after FaManager is initialized, so FaManager is ready for every event
            // this handler forwards.
            Singleton<EventManager>.Instance.FireEvent += InstanceOnOnEvent;

            var version = FileVersionInfo.GetVersionInfo(Path.Combine(PathManager.GetAppDir(), "VirgoRT.exe")).ProductVersion;
            LOG.Info("VirgoRT " + version + " succeed to Launch");
        }

        /// <summary>
        /// Alarm-level events go to FaManager as alarms with their description; every other level
        /// goes as a plain event with the same EventEnum, DVID and ObjDVID.
        /// </summary>
        private void InstanceOnOnEvent(EventItem obj)
        {
            if(obj.Level!=EventLevel.Alarm)
            {
                Singleton<FaManager>.Instance.NotifyEvent(obj.EventEnum, obj.DVID, obj.ObjDVID);
            }
            else
            {
                Singleton<FaManager>.Instance.NotifyAlarm(obj.EventEnum, obj.DVID, obj.ObjDVID,obj.Description);
            }
            
        }

        public void Terminate()
        {
            // Devices stop first; the log and database managers are stopped last.
            Singleton<DeviceEntity>.Instance.Terminate();
            Singleton<DeviceManager>.Instance.Terminate();
            Singleton<FaManager>.Instance.Terminate();
            Singleton<IoProviderManager>.Instance.Terminate();
            Singleton<SystemConfigManager>.Instance.Terminate();
            Singleton<DataCollectionManager>.Instance.Terminate();
            Singleton<WcfServiceManager>.Instance.Terminate();
            Singleton<EventManager>.Instance.Terminate();
            Singleton<LogManager>.Instance.Terminate();
            Singleton<DatabaseManager>.Instance.Terminate();
        }
    }
}
