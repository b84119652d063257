/*
 * Exposes a booster pump wired through digital, analog and config points named in its XML node.
 * The constructor binds each point, and the getters fall back to a default whenever an accessor or
 * config item is null. Initialize publishes a data snapshot and registers two named operations,
 * for the enable flag and the pressure setpoint. Their handlers and SetEnable refuse to act while
 * the inverter alarm input is on. Monitor posts an alarm through an edge trigger on that input,
 * and Reset re-arms it.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using System;
using System.Xml;

namespace VirgoRT.Devices
{
	public class IoBoostPump : BaseDevice, IDevice
	{
		private DIAccessor _diBoosterInvAlarm = null;
		private DIAccessor _diBoosterInvRun = null;
		private DIAccessor _diBreakerState;
		private DIAccessor _diPowerOn;
		private AOAccessor _aoBoosterEnable = null;
		private AOAccessor _aoBoosterSetPoint = null;
		private AIAccessor _aiInverterFrequency = null;

		private SCConfigItem _scPressureSetPointMaxValue = null;
		private SCConfigItem _scEnableFrequency = null;

		private R_TRIG _trigError = new R_TRIG();
		/// <summary>
		/// Prefers the power-on input, then the breaker input; with neither bound the pump counts
		/// as running.
		/// </summary>
		public bool IsRunning
		{
			get
			{
				if (_diPowerOn != null)
				{
					return _diPowerOn.Value;
				}
				else if (_diBreakerState != null)
				{
					return _diBreakerState.Value;
				}
				return true;
			}
		}

		/// <summary>
		/// False when no alarm input is bound.
		/// </summary>
		public bool IsError
		{
			get
			{
				return _diBoosterInvAlarm != null && _diBoosterInvAlarm.Value;
			}
		}

		/// <summary>
		/// Falls back to 760000 when no limit is configured.
		/// </summary>
		public double PressureSetPointMax
		{
			get
			{
				if (_scPressureSetPointMaxValue == null)
					return 760000;
				return _scPressureSetPointMaxValue.DoubleValue;
			}
		}
		[Subscription("EnableSetPoint")]
		public double EnableSetPoint
		{
			get
			{
				if (_aoBoosterEnable == null) { return 0; };
				return _aoBoosterEnable.Value;
			}
		}
		[Subscription("PressureSetPoint")]
		public double PressureSetPoint
		{
			get
			{
				if (_aoBoosterSetPoint == null) { return 0; };
				// Read through _GetRealFloat, matching how SetPressure writes it with
				// _SetRealFloat.
				return _GetRealFloat(_aoBoosterSetPoint);
			}
		}
		[Subscription("InverterFrequency")]
		public double InverterFrequency
		{
			get
			{
				if (_aiInverterFrequency == null) { return 0; };
				return _aiInverterFrequency.Value;
			}
		}

		/// <summary>
		/// Defaults to true when not configured.
		/// </summary>
		public bool EnableFrequency
		{
			get
			{
				if (_scEnableFrequency == null)
					return true;
				return _scEnableFrequency.BoolValue;
			}
		}
		public IoBoostPump(string module, XmlElement node, string ioModule = "")
		{
			Module = module;
			Name = node.GetAttribute("id");
			Display = node.GetAttribute("display");
			DeviceID = node.GetAttribute("schematicId");

			_diBoosterInvAlarm = ParseDiNode("diBoosterInvAlarm", node, ioModule);
			_diBoosterInvRun = ParseDiNode("diBoosterInvRun", node, ioModule);
			_diBreakerState = ParseDiNode("diBreakerState", node, ioModule);
			_diPowerOn = ParseDiNode("diBoosterPowerOn", node, ioModule);

			_aoBoosterEnable = ParseAoNode("aoBoosterEnable", node, ioModule);
			_aoBoosterSetPoint = ParseAoNode("aoBoosterSetPoint", node, ioModule);
			_aiInverterFrequency = ParseAiNode("aiFrequency", node, ioModule);

			_scPressureSetPointMaxValue = ParseScNode("scPressureSetPointMaxValue", node, "", "");
			_scEnableFrequency = ParseScNode("scEnableFrequency", node, "", "");
		}

		public bool Initialize()
		{
			// The lambda builds a fresh snapshot on each read and is passed with the IgnoreSaveDB
			// flag.
			DATA.Subscribe(string.Format("Device.{0}.{1}", Module, Name), () =>
				new AITBoostPumpData
				{
					DeviceName = Name,
					DeviceSchematicId = DeviceID,
					DisplayName = Display,
					IsError = IsError,
					IsRunning = IsRunning,
					EnableSetPoint = EnableSetPoint,
					PressureSetPoint = PressureSetPoint,
					InverterFrequency = InverterFrequency,
					PressureSetPointMax = PressureSetPointMax,
					EnableFrequency = EnableFrequency,
				}, SubscriptionAttribute.FLAG.IgnoreSaveDB);
			// Operations are keyed "<module>.<name>.<operation>" and routed to the private
			// handlers below.
			DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, AITBoostPumpOperation.EnableSwicth), SetEnableSwitch);
			DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, AITBoostPumpOperation.PressureSetPoint), SetPressurePoint);
			return true;
		}

		/// <summary>
		/// Only 0 or 1 is accepted, and nothing is written in the error state; with no enable
		/// output bound it still returns true.
		/// </summary>
		public bool SetEnable(int enable)
		{
			if (IsError)
			{
				return false;
			}
			if (enable != 1 && enable != 0)
			{
				LOG.Error(string.Format("boost pump set value {0} is not valid, should be 0 || 1", enable));
				return false;
			}

			if (_aoBoosterEnable != null)
			{
				_aoBoosterEnable.Value = (short)enable;
			}
			return true;
		}

		/// <summary>
		/// Only the upper bound is checked: with the default limit 760000 passes and 760001 fails.
		/// Unlike SetPressurePoint it does not refuse in the error state, and the value is narrowed
		/// to float.
		/// </summary>
		public bool SetPressure(double setpoint, out string reason)
		{
			if (setpoint > PressureSetPointMax)
			{
				reason = string.Format("boost pump setpoint {0}, should be less than {1}", setpoint, PressureSetPointMax);
				return false;
			}
			reason = string.Empty;
			_SetRealFloat(_aoBoosterSetPoint, (float)setpoint);
			return true;
		}
		public void Terminate()
		{
		}

		/// <summary>
		/// IsError clocks the trigger and the alarm is posted when its Q is set; any exception is
		/// logged and rethrown.
		/// </summary>
		public void Monitor()
		{
			try
			{
				_trigError.CLK = IsError;
				if (_trigError.Q)
				{
					EV.PostMessage(Module, EventEnum.DefaultAlarm, "Booster Inverter Alarm");
				}
			}
			catch (Exception ex)
			{
				LOG.Write(ex);
				throw (ex);
			}
		}

		public void Reset()
		{
			// Re-arms the error trigger so the inverter alarm can be posted again.
			_trigError.RST = true;
		}

		/// <summary>
		/// param[0] arrives as a string: "1" enables, "0" disables, and "2" is rejected with a
		/// reason; text that isn't a number makes Convert throw.
		/// </summary>
		private bool? SetEnableSwitch(out string reason, int time, object[] param)
		{
			if (IsError)
			{
				reason = string.Format("boost pump is in error state, recover before set enable");
				return false;
			}
			int enable = Convert.ToInt16((string)param[0]);
			if (enable != 1 && enable != 0)
			{
				reason = string.Format("boost pump set value {0} is not valid, should be 0 || 1", enable);
				return false;
			}

			reason = string.Empty;
			_aoBoosterEnable.Value = (short)enable;
			return true;
		}

		/// <summary>
		/// Parses param[0] as a double and applies the same upper-bound rule as SetPressure, but
		/// first refuses while the inverter alarm is on.
		/// </summary>
		private bool? SetPressurePoint(out string reason, int time, object[] param)
		{
			if (IsError)
			{
				reason = string.Format("boost pump is in error state, recover before set pressure");
				return false;
			}
			var setpoint = Convert.ToDouble((string)param[0]);
			if (setpoint > PressureSetPointMax)
			{
				reason = string.Format("boost pump pressure set to {0} is not valid, should be less than {1}", setpoint, PressureSetPointMax);
				return false;
			}
			_SetRealFloat(_aoBoosterSetPoint, (float)setpoint);
			reason = string.Empty;
			return true;
		}
	}
}
