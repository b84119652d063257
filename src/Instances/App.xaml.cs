/*
 * Ties the shared runtime singleton to the WPF application's lifetime, initializing it on startup
 * and terminating it on exit.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.Runtime;
using Torrozo.Core.Util;
using MECF.Framework.RT.Core.Applications;
using SecsGemServiceName;
using System.Windows;

namespace VirgoRT.Instances
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Each launch hands the singleton a fresh RtInstance.
            Singleton<RtApplication>.Instance.Initialize(new SorterRT.Modules.RtInstance());
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Terminates the runtime before the base exit handling runs.
            Singleton<RtApplication>.Instance.Terminate();
            base.OnExit(e);
        }
    }
}
