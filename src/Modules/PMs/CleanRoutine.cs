/*
 * Declares the chamber routine named "Clean", which adds only a public param array to the
 * behaviour it inherits from PMRoutineBase.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Util;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    class CleanRoutine : PMRoutineBase
    {
        public object[] param;

        public CleanRoutine(JetPM chamber)
            : base(chamber)
        {
            Name = "Clean";
        }
    }
}
