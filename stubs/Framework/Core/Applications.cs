// Stand-in for the missing in-house framework: the runtime application shell (without WPF). RtApplication
// starts the tool's loader and stops it again; RtSystemManager keeps the backend
// views by name; the backend views are plain placeholders (no window here); ConfigManager checks the config
// folder.
using System;
using System.Collections.Generic;
using System.IO;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.RT.Core.Applications
{
    public interface IRtLoader
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>What a tool gives the shell. (The tray icon and window settings of the Windows shell are not
    /// used here, so they are not part of this stand-in.)</summary>
    public interface IRtInstance
    {
        string SystemName { get; }
        string DatabaseName { get; }
        bool KeepRunningAfterUnknownException { get; }
        IRtLoader Loader { get; }
    }

    public class RtApplication
    {
        private IRtInstance _instance;

        public void Initialize(IRtInstance instance)
        {
            _instance = instance;
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try
                {
                    LOG.Error("Unhandled exception: " + e.ExceptionObject);
                    if (_instance != null && !_instance.KeepRunningAfterUnknownException) LOG.Error($"{_instance.SystemName} stops after an unknown exception");
                }
                catch
                {
                    // nothing more can be done while the process goes down
                }
            };
            instance.Loader.Initialize();
            LOG.Info($"{instance.SystemName} runtime started (database {instance.DatabaseName})");
        }

        public void Terminate()
        {
            var inst = _instance;
            _instance = null;
            inst?.Loader.Terminate();
        }
    }

    /// <summary>Takes the backend views the tool adds (the backend window itself does not exist here, so they are not kept).</summary>
    public class RtSystemManager
    {
        public void AddCustomBackend(string name, object view)
        {
        }
    }
}

namespace MECF.Framework.RT.Core.Backend
{
    /// <summary>Placeholder of the backend page for system config (no UI here).</summary>
    public class BackendSCConfigView { }

    /// <summary>Placeholder of the backend page for IO (no UI here).</summary>
    public class IOView { }

    /// <summary>Placeholder of the backend page for state machines (no UI here).</summary>
    public class FSMView { }
}

namespace Torrozo.Core.RT.ConfigCenter
{
    /// <summary>Checks that the config folder exists before the other managers read from it.</summary>
    public class ConfigManager
    {
        public void Initialize()
        {
            string dir = LogManager.LocalPath(PathManager.GetCfgDir());
            if (!Directory.Exists(dir)) LOG.Error("Config folder not found: " + dir);
            else LOG.Info("Config folder: " + dir, false, LogFlag.ONLY_FILE);
        }
    }
}
