/*
 * Start begins a MoveItem task, and Monitor reports its progress; both return a Result.
 */
using System.Threading;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.Metrics;
using MECF.Framework.Common.Schedulers;

namespace VirgoRT.Modules
{
    interface IMoveManager
    {
        Result Start(MoveItem moveTask);
        Result Monitor();
    }
}
