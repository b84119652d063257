/*
 * Owns one scheduler per station the transfer logic drives and looks them up by name: two load
 * ports, two aligners, two cooling stations, the EFEM robot and two process modules. Both
 * GetModule overloads hold the same mapping and return null for any other module, so a new station
 * must be added to both switches.
 */
using System;

using MECF.Framework.Common.Equipment;
using System.ServiceModel;

using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Event;
using MECF.Framework.Common;

using VirgoRT.Modules.Schedulers;
using VirgoRT.Modules.LPs;
using VirgoRT.Scheduler;

namespace VirgoRT.Modules
{
    public class TransferModule
    {
        /// <summary>
        /// These initializers run at construction, and the load port and aligner schedulers read
        /// the EFEM from RouteManager in their constructors, so it must exist before a
        /// TransferModule is built.
        /// </summary>
        protected SchedulerEfemRobot _efemRobot    = new SchedulerEfemRobot();
        protected SchedulerLoadPort _lp1           = new SchedulerLoadPort(ModuleName.LoadPort1);
        protected SchedulerLoadPort _lp2           = new SchedulerLoadPort(ModuleName.LoadPort2);
        protected SchedulerAligner _aligner1       = new SchedulerAligner(ModuleName.Aligner1);
        protected SchedulerAligner _aligner2       = new SchedulerAligner(ModuleName.Aligner2);
        /// <summary>
        /// Cooling stations share the aligner scheduler, which flags them as cooling from the
        /// module name.
        /// </summary>
        protected SchedulerAligner _cooling1       = new SchedulerAligner(ModuleName.Cooling1);
        protected SchedulerAligner _cooling2       = new SchedulerAligner(ModuleName.Cooling2);
        protected SchedulerPM _pma                 = new SchedulerPM(ModuleName.PMA);
        protected SchedulerPM _pmb                 = new SchedulerPM(ModuleName.PMB);

        protected SchedulerModule GetModule(string name)
        {
            // Converts the string first, so the result depends on how ModuleHelper.Converter maps
            // the name.
            switch (ModuleHelper.Converter(name))
            {
                case ModuleName.LoadPort1:
                    return _lp1;
                case ModuleName.LoadPort2:
                    return _lp2;
                case ModuleName.Aligner1:
                    return _aligner1;
                case ModuleName.Aligner2:
                    return _aligner2;
                case ModuleName.Cooling1:
                    return _cooling1;
                case ModuleName.Cooling2:
                    return _cooling2;
                case ModuleName.Robot:
                    return _efemRobot;
                case ModuleName.PMA:
                    return _pma;
                case ModuleName.PMB:
                    return _pmb;
            }

            return null;
        }

        protected SchedulerModule GetModule(ModuleName name)
        {
            switch (name)
            {
                case ModuleName.LoadPort1:
                    return _lp1;
                case ModuleName.LoadPort2:
                    return _lp2;
                case ModuleName.Aligner1:
                    return _aligner1;
                case ModuleName.Aligner2:
                    return _aligner2;
                case ModuleName.Cooling1:
                    return _cooling1;
                case ModuleName.Cooling2:
                    return _cooling2;
                case ModuleName.Robot:
                    return _efemRobot;
                case ModuleName.PMA:
                    return _pma;
                case ModuleName.PMB:
                    return _pmb;
            }

            return null;
        }
    }
}
