/*
 * Keeps the EFEM device's queue of actions and drives each one through its life under a single
 * lock. AddAction appends an action and starts it at once if it is a background action.
 * ExecuteAction starts the earliest queued action that is still Pending. UpdateStatus stores the
 * status reported for an action ID, and on completion runs the action's post-work and removes it.
 * The lifecycle, message and per-module methods do nothing here, and the indexer throws unless a
 * subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using VirgoRT.Device;
using VirgoRT.Devices.YASKAWA;

namespace VirgoRT.Devices.EFEM
{
    class EfemBase : BaseDevice, IDevice
    {
        /// <summary>
        /// Actions kept in the order they were added; every read or change of the list happens
        /// while holding _lockerAction.
        /// </summary>
        protected volatile LinkedList<ActionBase> _actions = new LinkedList<ActionBase>();

        protected object _lockerAction = new object();
        protected EfemCommunicationBase _comm = null;
        protected IMessageHandler _msgHandler = null;

        #region Property

        /// <summary>
        /// Throws ApplicationException for every module, so loadport lookup only works in a
        /// subclass that overrides it.
        /// </summary>
        public virtual ILoadport this[ModuleName mod]
        {
            get { throw new ApplicationException(); }
        }
        public ModuleName Module { get; set; }

        public OnlineFlag OnlineFlag { get; set; }

        public bool CommunicationConnected { get; protected set; }

        public DeviceState Status { get; set; }

        /// <summary>
        /// Counts only actions whose status is still Pending, not ones that are running or have
        /// some other status.
        /// </summary>
        public bool HasActions
        {
            get
            {
                lock (_lockerAction)
                {
                    return _actions.Any(x => x.Status == ActionStatus.Pending);
                }
            }
        }

        public EfemCommunicationBase Comm
        {
            get { return _comm; }
        }

        public IMessageHandler MsgHandler
        {
            get { return _msgHandler; }
        }

        public string GripStateBlade1 { get; set; }
        public string GripStateBlade2 { get; set; }
        #endregion

        protected EfemBase(XmlElement xmlNode = null)
        {
        }

        public bool Initialize()
        {
            return true;
        }

        public void Monitor()
        {
        }

        public void Terminate()
        {
        }

        public void Reset()
        {
        }

        #region Action Management

        /// <summary>
        /// Starts at most one action per call. Execute runs while the lock is held, so AddAction
        /// and UpdateStatus on other threads wait until it returns. An empty queue, or one with no
        /// Pending action, is only logged.
        /// </summary>
        public void ExecuteAction()
        {
            lock (_lockerAction)
            {
                if (!_actions.Any())
                {
                    LOG.Write("No Action in the EFEM Queue", 2);
                    return;
                }

                if (_actions.All(x => x.Status != ActionStatus.Pending))
                {
                    LOG.Write("NO pending Action in EFEM Queue", 2);
                    return;
                }

                ActionBase pending = _actions.First(a => a.Status == ActionStatus.Pending);
                if (pending != null)
                {
                    LOG.Write(string.Format("found pending action ： efem action [{0}] [{1}] 开始执行", pending.GetType().Name, pending.ID), 2);
                    pending.Execute();
                }
            }
        }

        public void ClearActions()
        {
            lock (_lockerAction)
            {
                _actions?.Clear();
            }
        }

        /// <summary>
        /// Background actions are executed immediately but also stay in the queue. If Execute
        /// leaves one Pending, a later ExecuteAction will start it again.
        /// </summary>
        public void AddAction(ActionBase cmd)
        {
            lock (_lockerAction)
            {
                _actions.AddLast(cmd);
                LOG.Write(string.Format("efem action [{0}] [{1}] add to queue", cmd.GetType().Name, cmd.ID), 2);
                if (cmd.IsBackground)
                {
                    LOG.Write(string.Format("background， efem action [{0}]  [{1}] 开始执行", cmd.GetType().Name, cmd.ID), 2);
                    cmd.Execute();
                }

                #region 气缸等待间隔

                // LedAction and LiftAction add a 50 ms pause while still holding the lock, so
                // other queue callers are delayed by that much too.
                if (cmd is LedAction)
                {
                    Thread.Sleep(50);
                }
                if (cmd is LiftAction)
                {
                    Thread.Sleep(50);
                }
                #endregion

            }
        }

        /// <summary>
        /// Matches the first action with this ID. Any status is stored as given, but only Completed
        /// calls OnPostWork with data and then removes the action. An unknown ID is logged and
        /// ignored.
        /// </summary>
        public void UpdateStatus(ushort Id, ActionStatus st, string data = null)
        {
            lock (_lockerAction)
            {
                var act = _actions.FirstOrDefault(x => x.ID == Id);
                if (act == null)
                {
                    LOG.Write(string.Format("NO {0} action in the queue", Id), 2);
                    return;
                }

                act.Status = st;
                if (st == ActionStatus.Completed)
                {
                    act.OnPostWork(data);
                    _actions.Remove(act);
                    LOG.Write(string.Format("efem action [{0}] [{1}] removed from queue", act.GetType().Name, act.ID), 2);
                }
            }
        }
        #endregion

        public virtual void ReceiveMessage(string sRec)
        {
        }

        public void SetOnline(bool online)
        {
            // true maps to Online, false to Offline.
            OnlineFlag = online ? OnlineFlag.Online : OnlineFlag.Offline;
        }

        /// <summary>
        /// Does nothing for any module here.
        /// </summary>
        public virtual void SetOnline(ModuleName mod, bool online)
        {

        }

        public virtual void SetBusy(ModuleName mod, bool busy)
        {

        }
    }
}
