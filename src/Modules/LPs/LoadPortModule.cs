/*
 * Wraps one EFEM load port in a message-driven state machine. Operator commands registered in the
 * constructor only post messages. InitFsmMap lets each operation start from Idle, where a start
 * handler launches a routine, and the timer message then polls that routine until it finishes and
 * the machine returns to Idle. Homing can start from Init, Idle or Error, and only a completed
 * home sets _isInit, which Reset reads to pick Idle or Init. Errors abort the running routine and
 * raise OnEnterError, and the readiness checks read cassette, mapping and thickness flags from the
 * EFEM's device for a given module.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using Torrozo.Core.Utilities;
using MECF.Framework.Common.Equipment;
using MECF.Framework.RT.ModuleLibrary.LPModules;
using System;
using VirgoRT.Devices.EFEM;
using Torrozo.Core.RT.DataCenter;
using Loadport = VirgoRT.Devices.EFEM.Loadport;

namespace VirgoRT.Modules.LPs
{
	/// <summary>
	/// LoadPortModule
	/// </summary>
	internal sealed class LoadPortModule : LoadPortModuleBase
	{
		#region Public
		/// <summary>
		/// 状态机消息
		/// </summary>
		public enum MSG
		{
			Home,
			Map,            //开始Mapping
			ActionDone,     //动作完成
			Abort,          //响应中断
			Online,
			Error,          //状态机错误
            Reset,
            ReadCarrierId,
            WriteCarrierID,
            Load,
            Unload,
            Dock, 
            Undock,
            Clamp,
            Unclamp,
            ToInit,
            ToIdle,
            ReadTagData,
            WriteTagData,
		}

		/// <summary>
		/// loadport报警发生时属性
		/// </summary>
		public event Action<string> OnEnterError;

		/// <summary>
		/// loadport设备
		/// </summary>
		public Loadport LPDevice => _lpDevice;

		/// <summary>
		/// Idle alone is not enough: any posted message still waiting in the queue also makes the
		/// port not ready, so a command that was just sent counts as busy.
		/// </summary>
		public override bool IsReady => FsmState == (int)STATE.Idle && CheckAllMessageProcessed();
        public override bool IsError => FsmState == (int)STATE.Error;
        public override bool IsInit => FsmState == (int)STATE.Init;
		#endregion

		#region Private
		/// <summary>
		/// loadport状态机状态
		/// </summary>
		private enum STATE
		{
			Unknown,
			Idle,
			Init,
			Error,
			Homing,
			Mapping,
			Loading,
			ReadingCarrierId,
			Unloading,
			Docking,
			Undocking,
			Clamping,
			Unclamping,
			WritingCarrierId,
			ReadingTagData,
			WritingTagData,
		}

		/// <summary>
		/// Kept so that Online can switch this port through the EFEM and the readiness checks can
		/// look up any module's device by name.
		/// </summary>
		private readonly Efem _efem;
		/// <summary>
		/// Resolved in the constructor from the EFEM by module name. It is null if that entry is
		/// not a Loadport, and CheckPlaced and FsmReset then fail on use.
		/// </summary>
		private Loadport _lpDevice;

		//流程任务
		private LoadPortHomeRoutine _home;
		private LoadPortClampRoutine _clamp;
		private LoadPortDockRoutine _dock;
		private LoadPortReadCarrierIdRoutine _readCarrierId;
		private LoadPortWriteCarrierIdRoutine _writeCarrierId;
		private LoadPortReadTagDataRoutine _readTag;
		private LoadPortWriteTagDataRoutine _writeTag;
		private LoadPortUnclampRoutine _unclamp;
		private LoadPortLoadRoutine _load;
		private LoadPortUnloadRoutine _unload;

		/// <summary>
		/// False from construction until a home routine reports DONE, and cleared again each time a
		/// new home is running. FsmReset uses it to choose between Idle and Init.
		/// </summary>
		private bool _isInit = false;

		#endregion

		#region 构造函数

		/// <summary>
		/// The routines are built last, after the state machine and the device lookup, because each
		/// one is constructed with this module.
		/// </summary>
		public LoadPortModule(ModuleName module, Efem efem) : base(25)
		{
			//1.此处共包含三个部分,设置Module Base的基本信息
			Name = module.ToString();
			Module = module.ToString();

			this._efem = efem;

			// 2.初始化状态机
			InitFsmMap();

			// 3.订阅操作域相关信息
			OP.Subscribe(Module + ".ReadCarrierId", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.ReadCarrierId);
				return true;
			});

			// args[0] must be present. It is forwarded as the set point that
			// FsmStartWriteCarrierId casts to string.
			OP.Subscribe(Module + ".WriteCarrierID", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.WriteCarrierID, args[0]);
				return true;
			});

			OP.Subscribe(Module + ".ReadTagData", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.ReadTagData);
				return true;
			});

			// Same pattern as WriteCarrierID: args[0] becomes the tag data set point in
			// FsmStartWriteTagData.
			OP.Subscribe(Module + ".WriteTagData", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.WriteTagData, args[0]);
				return true;
			});
			OP.Subscribe(Module + ".Load", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.Load);
				return true;
			});

			OP.Subscribe(Module + ".Unload", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.Unload);
				return true;
			});

			OP.Subscribe(Module + ".Clamp", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.Clamp);
				return true;
			});

			OP.Subscribe(Module + ".Unclamp", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.Unclamp);
				return true;
			});

			OP.Subscribe(Module + ".Dock", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.Dock);
				return true;
			});

			OP.Subscribe(Module + ".Undock", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.Undock);
				return true;
			});

			OP.Subscribe(Module + ".Reset", (string cmd, object[] args) =>
			{
				PostMsg(MSG.Reset);
				return true;
			});

			OP.Subscribe(Module + ".Home", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.Home);
				return true;
			});

			OP.Subscribe(Module + ".Abort", (string cmd, object[] args) =>
			{
				PostMsg(LoadPortModule.MSG.Abort);
				return true;
			});

			OP.Subscribe(Module + ".Online", (string cmd, object[] args) =>
			{
				// With null or empty args the null-conditional comparison is false, so the port is
				// put online (true). Otherwise args[0] is passed on unchanged.
				PostMsg(MSG.Online, args?.Length > 0 ? args[0] : true);
				return true;
			});

			// 4.订阅数据域相关信息
			DATA.Subscribe($"{Module}.Status", () => ((STATE)FsmState).ToString(), SubscriptionAttribute.FLAG.SaveDB);
			DATA.Subscribe($"{Module}.FsmState", () => ((STATE)FsmState).ToString(), SubscriptionAttribute.FLAG.SaveDB);
			DATA.Subscribe($"{Module}.FsmPrevState", () => ((STATE)FsmPreviousState).ToString(), SubscriptionAttribute.FLAG.SaveDB);
			DATA.Subscribe($"{Module}.FsmLastMessage", () => GetFsmLastMessage(), SubscriptionAttribute.FLAG.SaveDB);

			_lpDevice = efem[module] as Loadport;

			// 5.初始化Routines
			InitRoutine();
		}

		/// <summary>
		/// The module argument is ignored; this always reads this port's own device.
		/// </summary>
		internal bool CheckPlaced(ModuleName module)
		{
			return _lpDevice.HasCassette;
		}

        private void InitRoutine()
		{
			_home = new LoadPortHomeRoutine(this);
			_clamp = new LoadPortClampRoutine(this);
			_dock = new LoadPortDockRoutine(this);
			_readCarrierId = new LoadPortReadCarrierIdRoutine(this);
			_writeCarrierId = new LoadPortWriteCarrierIdRoutine(this);
			_readTag = new LoadPortReadTagDataRoutine(this);
			_writeTag = new LoadPortWriteTagDataRoutine(this);
			_unclamp = new LoadPortUnclampRoutine(this);
			_load = new LoadPortLoadRoutine(this);
			_unload = new LoadPortUnloadRoutine(this);
		}

		private string GetFsmLastMessage()
		{
			int message = FsmLastMessage;
			// Only members Home through Error (0..5) get names here. A later member such as Reset
			// (6) falls through to the timer check or to plain number text.
			if (0 <= message && message <= (int)LoadPortModule.MSG.Error)
			{
				return ((LoadPortModule.MSG)message).ToString();
			}
			else if (message == (int)FSM_MSG.TIMER)
			{
				return "Timer";
			}

			return $"{message}";
		}

		#endregion

		#region Fsm Edit

		/// <summary>
		/// load port state machine
		/// </summary> 
		private void InitFsmMap()
		{
			// The machine starts in Idle even though _isInit is false, so the first Reset goes on
			// to Init rather than staying in Idle.
			EnableFsm(50, STATE.Idle);

			//3. any state transition
			AnyStateTransition(LoadPortModule.MSG.Online, fnOnline, FSM_STATE.SAME);
			// The handler decides whether this actually enters Error. It declines when the port is
			// already in Error or sitting in Init.
			AnyStateTransition(MSG.Error, FsmOnError, STATE.Error);
			AnyStateTransition(MSG.Reset, FsmReset, STATE.Idle);
			EnterExitTransition(STATE.Error, FsmEnterError, FSM_MSG.NONE, FsmExitError);
			Transition(STATE.Init, MSG.Home, FsmStartHome, STATE.Homing);
			Transition(STATE.Error, MSG.Home, FsmStartHome, STATE.Homing);
			Transition(STATE.Idle, MSG.Home, FsmStartHome, STATE.Homing);
			// Homing reaches Idle only when FsmMonitorHomeTask returns true, which is also where
			// _isInit is set.
			Transition(STATE.Homing, FSM_MSG.TIMER, FsmMonitorHomeTask, STATE.Idle);
			// Homing has its own Error transition with no handler, which sends it to Init.
			Transition(STATE.Homing, MSG.Error, null, STATE.Init);
			Transition(STATE.Homing, MSG.Abort, FsmAbortTask, STATE.Init);

			// Posted by FsmReset so that an uninitialized or faulted port ends in Init, from which
			// Home is accepted.
			AnyStateTransition(MSG.ToInit, FsmToInit, STATE.Init);

			#region routine flow		

			// Every operation below follows one shape: accepted only from Idle, polled on the
			// timer until done, and returned to Idle on Abort.
			Transition(STATE.Idle, MSG.Load, FsmStartLoad, STATE.Loading);
			Transition(STATE.Loading, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.Loading, MSG.Abort, FsmAbortTask, STATE.Idle);

			Transition(STATE.Idle, MSG.Unload, FsmStartUnload, STATE.Unloading);
			Transition(STATE.Unloading, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.Unloading, MSG.Abort, FsmAbortTask, STATE.Idle);

			Transition(STATE.Idle, MSG.ReadCarrierId, FsmStartReadCarrierId, STATE.ReadingCarrierId);
			Transition(STATE.ReadingCarrierId, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.ReadingCarrierId, MSG.Abort, FsmAbortTask, STATE.Idle);

			Transition(STATE.Idle, MSG.Clamp, FsmStartClamp, STATE.Clamping);
			Transition(STATE.Clamping, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.Clamping, MSG.Abort, FsmAbortTask, STATE.Idle);

			Transition(STATE.Idle, MSG.Unclamp, FsmStartUnclamp, STATE.Unclamping);
			Transition(STATE.Unclamping, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.Unclamping, MSG.Abort, FsmAbortTask, STATE.Idle);

			Transition(STATE.Idle, MSG.Dock, FsmStartDock, STATE.Docking);
			Transition(STATE.Docking, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.Docking, MSG.Abort, FsmAbortTask, STATE.Idle);

			Transition(STATE.Idle, MSG.Undock, FsmStartUndock, STATE.Undocking);
			Transition(STATE.Undocking, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.Undocking, MSG.Abort, FsmAbortTask, STATE.Idle);

			// This start handler needs the carrier ID as the message's first parameter.
			Transition(STATE.Idle, MSG.WriteCarrierID, FsmStartWriteCarrierId, STATE.WritingCarrierId);
			Transition(STATE.WritingCarrierId, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.WritingCarrierId, MSG.Abort, FsmAbortTask, STATE.Idle);

			Transition(STATE.Idle, MSG.ReadTagData, FsmStartReadTagData, STATE.ReadingTagData);
			Transition(STATE.ReadingTagData, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.ReadingTagData, MSG.Abort, FsmAbortTask, STATE.Idle);

			Transition(STATE.Idle, MSG.WriteTagData, FsmStartWriteTagData, STATE.WritingTagData);
			Transition(STATE.WritingTagData, FSM_MSG.TIMER, FsmMonitorTask, STATE.Idle);
			Transition(STATE.WritingTagData, MSG.Abort, FsmAbortTask, STATE.Idle);
			#endregion

			// Registers readable names for every state and message value.
			EnumLoop<STATE>.ForEach(item => { MapState((int)item, item.ToString()); });
			EnumLoop<LoadPortModule.MSG>.ForEach(item => { MapMessage((int)item, item.ToString()); });
		}

		private bool FsmAbortTask(object[] param)
		{
			return true;
		}

		/// <summary>
		/// The device is reset first in every case. Returning false keeps the current state, and
		/// the posted ToInit then moves the machine to Init.
		/// </summary>
		private bool FsmReset(object[] param)
		{
			LPDevice.LPReset();
			if (!_isInit)
			{
				// initial 状态下的reset直接进入init状态
				PostMsg(MSG.ToInit);
				return false;
			}
			else if (_lpDevice.IsError)
			{
				// error 状态下的reset 触发一次homing 尝试恢复
				EV.PostWarningLog(Module, $"{Module} in error, home to recover");
				PostMsg(MSG.ToInit);
				return false;
			}
			return true;
		}

		private bool FsmOnError(object[] param)
		{
			// Returning false when already in Error prevents re-entering that state, so
			// OnEnterError is not raised twice for one fault.
			if (FsmState == (int)STATE.Error)
			{
				return false;
			}

			// Any running routine is stopped before the check for Init. An error in Init therefore
			// still aborts work, but the state stays Init.
			AbortRoutine();

			if (FsmState == (int)STATE.Init)
				return false;

			return true;
		}

		private bool FsmExitError(object[] param)
		{
			return true;
		}

		private bool FsmEnterError(object[] param)
		{
			// Subscribers receive the module name as text.
			if (OnEnterError != null)
				OnEnterError(Module);
			return true;
		}

		/// <summary>
		/// Shared poll for all non-home operations. FAIL posts Error and keeps the state, DONE
		/// returns true to move to Idle, and RUN returns false to keep polling.
		/// </summary>
		private bool FsmMonitorTask(object[] param)
		{
			Result ret = MonitorRoutine();
			if (ret == Result.FAIL)
			{
				PostMsg(MSG.Error);
				return false;
			}

			return ret == Result.DONE;
		}

		private bool FsmStartHome(object[] param)
		{
			// A routine that ends DONE at once is treated like a failure here: the machine stays
			// in its starting state and _isInit is left unchanged.
			Result ret = StartRoutine(_home);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			_isInit = false;
			return ret == Result.RUN;
		}

		private bool FsmMonitorHomeTask(object[] param)
		{
			// Unlike FsmMonitorTask, success here also marks the port initialized, so a later
			// Reset can return it to Idle.
			Result ret = MonitorRoutine();
			if (ret == Result.FAIL)
			{
				PostMsg(MSG.Error);
				return false;
			}
			else if (ret == Result.DONE)
			{
				_isInit = true;
				return true;
			}
			return false;
		}

		private bool FsmToInit(object[] param)
		{
			return true;
		}

		private bool FsmStartUndock(object[] param)
		{
			// The queue is cleared first so that entries left from an earlier sequence do not run.
			// The parameterless StartRoutine then runs unload followed by clamp.
			QueueRoutine.Clear();
			QueueRoutine.Enqueue(_unload);
			// Undock reuses the shared clamp routine in its unload mode. FsmStartClamp sets the
			// flag back to false for a plain clamp.
			_clamp.IsUnloadClamp = true;
			QueueRoutine.Enqueue(_clamp);
			Result ret = StartRoutine();
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}

		private bool FsmStartDock(object[] param)
		{
			Result ret = StartRoutine(_dock);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}

		private bool FsmStartUnclamp(object[] param)
		{
			Result ret = StartRoutine(_unclamp);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}

		private bool FsmStartClamp(object[] param)
		{
			// Needed because _clamp is shared with undock, which may have left this flag true.
			_clamp.IsUnloadClamp = false;
			Result ret = StartRoutine(_clamp);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}

		private bool FsmStartReadCarrierId(object[] param)
		{
			Result ret = StartRoutine(_readCarrierId);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}

		private bool FsmStartWriteCarrierId(object[] param)
		{
			// A null parameter is passed through as null, while a non-string parameter throws
			// InvalidCastException inside the handler.
			_writeCarrierId.CarrierIdSetPoint = (string)param[0];
			Result ret = StartRoutine(_writeCarrierId);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}

		private bool FsmStartReadTagData(object[] param)
		{
			Result ret = StartRoutine(_readTag);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}

		private bool FsmStartWriteTagData(object[] param)
		{
			// Same casting rule as the carrier ID: the first parameter must be a string or null.
			_writeTag.TagDataSetPoint = (string)param[0];
			Result ret = StartRoutine(_writeTag);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}
		private bool FsmStartUnload(object[] param)
		{
			Result ret = StartRoutine(_unload);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}
		private bool FsmStartLoad(object[] param)
		{
			Result ret = StartRoutine(_load);
			if (ret == Result.FAIL || ret == Result.DONE)
			{
				return false;
			}
			return ret == Result.RUN;
		}

		private bool fnOnline(object[] param)
		{
			// Online needs a bool as its first argument; the OP handler posts true when it is
			// called without one.
			var online = (bool)param[0];
			// The stored module name is converted back to a ModuleName so the EFEM can address
			// this port.
			_efem.SetOnline(ModuleHelper.Converter(Module), online);
			return true;
		}
		#endregion

		/// <summary>
		/// PICK and PLACE require the same three flags, any other transfer type returns false, and
		/// slot is not consulted.
		/// </summary>
		public bool IsPrepareTransferReady(ModuleName module, MECF.Framework.Common.Schedulers.EnumTransferType type, int slot)
		{
			if (type == MECF.Framework.Common.Schedulers.EnumTransferType.PICK)
			{
				// mapping check
				return _efem[module].HasCassette && _efem[module].IsMapped && _efem[module].IsThicknessValid;
			}
			else if (type == MECF.Framework.Common.Schedulers.EnumTransferType.PLACE)
			{
				return _efem[module].HasCassette && _efem[module].IsMapped && _efem[module].IsThicknessValid;
			}

			return false;
		}

		/// <summary>
		/// Reads the EFEM's entry for the given module rather than this module's _lpDevice, so it
		/// can check another port.
		/// </summary>
		internal bool CheckReadyRunNewJob(ModuleName module)
		{
			return _efem[module].HasCassette && _efem[module].IsMapped && _efem[module].IsThicknessValid;
		}

		/// <summary>
		/// Same three flags as CheckReadyRunNewJob and the transfer check: cassette present, mapped
		/// and thickness valid.
		/// </summary>
		internal bool CheckReadyTransfer(ModuleName module)
		{
			return _efem[module].HasCassette && _efem[module].IsMapped && _efem[module].IsThicknessValid;
		}
	}
}
