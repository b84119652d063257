using System.Threading;
using Torrozo.Core.RT.Event;
using MECF.Framework.Common.Equipment;

namespace VirgoRT
{
    /// <summary>
    /// Progress of a queued action: Pending until executed, SendCmd once its command is out,
    /// RecACK/RecINF as the controller answers, Completed after its post-work, Failed after an
    /// error reply.
    /// </summary>
    public enum ActionStatus
    {
        Pending,
        SendCmd,
        RecACK,
        RecINF,
        Completed,
        Failed,
    }
}

namespace VirgoRT.Devices
{
    /// <summary>
    /// One step of a device action queue (EfemBase). The ID identifies the action in replies
    /// and in the messages the chambers post back (PMSlitDoorOpened, PMLiftPinUp ...).
    /// </summary>
    internal abstract class ActionBase
    {
        private static int _lastId;

        public ushort ID { get; }
        public ModuleName Module { get; set; }
        public ActionStatus Status { get; set; }

        /// <summary>
        /// Background actions are executed as soon as they are queued.
        /// </summary>
        public bool IsBackground { get; set; }

        protected ActionBase(ModuleName mod)
        {
            Module = mod;
            Status = ActionStatus.Pending;
            // 0 stands for "no action" on the chamber side, so the wrapped counter skips it.
            ushort id;
            do
            {
                id = (ushort)Interlocked.Increment(ref _lastId);
            } while (id == 0);
            ID = id;
        }

        public virtual void Execute()
        {
            Status = ActionStatus.SendCmd;
        }

        /// <summary>
        /// Runs when the action has completed; data is the reply's data item.
        /// </summary>
        public virtual void OnPostWork(string data = null)
        {
        }

        /// <summary>
        /// Runs when the controller refused, cancelled or aborted the action.
        /// </summary>
        public virtual void OnError(string data = null)
        {
            Status = ActionStatus.Failed;
            EV.PostAlarmLog(Module.ToString(), string.Format("{0} [{1}] failed: {2}", GetType().Name, ID, data));
        }
    }
}
