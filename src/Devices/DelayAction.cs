/*
 * An action that waits a set number of seconds: Execute starts a timer for the delay times 1000 ms
 * (5 gives 5000), IsDone turns true once that timer runs out, and OnPostWork logs the delay.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;

namespace VirgoRT.Devices
{
    internal class DelayAction : ActionBase
    {
        private readonly ushort _delayTime;
        private readonly DeviceTimer _timer = new DeviceTimer();

        public bool IsDone => _timer.IsTimeout();

        public DelayAction(ushort delaytime) : base(ModuleName.System)
        {
            _delayTime = delaytime;
        }

        public override void Execute()
        {
            _timer.Start(_delayTime * 1000);
        }

        public override void OnPostWork(string data)
        {
            EV.PostInfoLog(ModuleName.EFEM.ToString(), string.Format("Delay time [{0}]", _delayTime));
        }
    }
}
