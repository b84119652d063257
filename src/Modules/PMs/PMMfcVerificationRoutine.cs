/*
 * Checks one MFC's real flow against its setpoints by rate of rise: gas flows into the sealed
 * chamber and the pressure climb over time is turned into a flow. Init picks the device and
 * chooses one-point or ten-point mode. Start checks interlocks, reads settings, builds the
 * setpoint list and loads the latest leak rate. Monitor is polled and walks a fixed step sequence
 * per setpoint. At each setpoint it pumps down if needed, flows gas, waits for stable flow and
 * pressure, closes the pump valve and times the pressure rise. It then computes the flow and stops
 * the gas. The step methods share the timer and the begin/end pressure fields, so their order in
 * Monitor matters.
 */
using System.Data;

namespace VirgoRT.Modules.PMs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Torrozo.Core.RT.Device;
    using Torrozo.Core.RT.Event;
	using Torrozo.Core.RT.Routine;
	using Torrozo.Core.RT.SCCore;
	using Torrozo.Core.Util;

    using MECF.Framework.Common.DBCore;

    using VirgoRT.Devices;
    using VirgoRT.Devices.IODevices;

    internal class PMMfcVerificationRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            CheckNeedPumpDown1,
            CheckNeedPumpDown2,
            RunPumpRoutine1,
            RunPumpRoutine2,
            RunPumpRoutine3,
            CheckThrottleValveStatus,
            ClosePumpValve,
            GetBeginPressure,
            SetGasFlow,
            CalcMfcCalibration,
            Delay1,
            Delay2,
            StopGasFlow,
            CheckFinished,
            Loop,
            EndLoop,
            CheckFlowStable,
        }

        private readonly PumpDownRoutine _pumpdownRoutine;
        /// <summary>
        /// Setpoints keyed by loop index 0..n-1, so LoopCounter can index it directly.
        /// </summary>
        private Dictionary<int, float> _paramFlowSet = new Dictionary<int, float>();
        private int _paramContinuePumpTime;
        /// <summary>
        /// Ten-point results keyed by setpoint: (calculated flow, elapsed minutes). Its count
        /// reaching 10 marks the last point.
        /// </summary>
        private Dictionary<float, Tuple<float, float>> _calibrationResult = new Dictionary<float, Tuple<float, float>>();
        private double _beginPressure;
        private double _endPressure;
        /// <summary>
        /// Elapsed time of the rise, in minutes, set by CheckFinished.
        /// </summary>
        private double _elapsedTime;
        private int _mfcIndex;
        private float _mfcFlow;
        private double _flowTime;
        private double _mfcActualFlow;
        private double _getBeginPressureDelayTime;
        private double _maxPressure;
        private MfcBase _mfcDevice;
        private VerifyMode _paramMode;
        private bool _isPumpDownNeed;
        private DeviceTimer _verificationDeviceTimer = new DeviceTimer();
        private double _chamberVolume;
        private double _gasTemperature;
        private double _leakRate;
        private float _pressureStableTolerance = 2;
        private float _flowStableTolerance = 0.02f; // 2%
        private int _stableTime = 1;
        private double _maxDeviation;
        public PMMfcVerificationRoutine(JetPM chamber, PumpDownRoutine pumpDownRoutine)
            : base(chamber)
        {
            Name = "MFC Verification";
            bUINotify = true;
            _pumpdownRoutine = pumpDownRoutine;
        }
        /// <summary>
        /// For "MFC3" the device looked up is "{Module}.MfcGas3", and the index is then lowered to
        /// 2 for FlowGas. If parsing fails, TryParse leaves 0 before the decrement.
        /// </summary>
        internal void Init(string mfc, double flow, int flowCount)
        {
            int.TryParse(mfc.Replace("MFC", ""), out _mfcIndex);
            _mfcDevice = DEVICE.GetDevice<MfcBase>(string.Format("{0}.MfcGas{1}", Module, _mfcIndex));
            _mfcIndex--;
            _mfcFlow = (float)flow;
            if (flowCount == 10)
                _paramMode = VerifyMode.TenPoint;
            else
                _paramMode = VerifyMode.OnePoint;
        }

        /// <summary>
        /// Interlocks are checked first, and any failing check ends Start with FAIL before the
        /// settings are read.
        /// </summary>
        public Result Start(params object[] objs)
        {
            Reset();
            if (CheckLid() != Result.DONE)
            {
                return Result.FAIL;
            }
            if (CheckSlitDoor() != Result.DONE)
            {
                return Result.FAIL;
            }
            if (CheckDryPump() != Result.DONE)
            {
                return Result.FAIL;
            }
            _calibrationResult.Clear();
            _paramFlowSet.Clear();

            _chamberVolume = SC.GetValue<double>(Module + ".MFCVerification.ChamberVolume");
            _gasTemperature = SC.GetValue<double>(Module + ".MFCVerification.GasTemperature");
            _flowTime = SC.GetValue<double>(Module + ".MFCVerification.GasFlowTime");
            _maxDeviation = SC.GetValue<double>(Module + ".MFCVerification.MaxDeviation");
            _paramContinuePumpTime = 20;
            _getBeginPressureDelayTime = 2;
            _pressureStableTolerance = (float)SC.GetValue<double>(Module + ".MFCVerification.PressureStableTolerance");
            // The setting is a percentage, so 2 becomes 0.02, a relative error on flow.
            _flowStableTolerance = (float)(SC.GetValue<double>(Module + ".MFCVerification.FlowStableTolerance") / 100d);
            _stableTime = 1;
            _maxPressure = SC.GetValue<double>(Module + ".MFCVerification.TargetPressure");
            // Ten-point setpoints are tenths of full scale: a scale of 500 gives 50, 100, ... 500.
            if (_paramMode == VerifyMode.TenPoint)
            {
                for (int i = 0; i < 10; i++)
                {
                    _paramFlowSet.Add(i, (float)_mfcDevice.Scale * (i + 1) / 10f);
                }
            }
            else
            {
                // One-point mode accepts only 0 < flow <= scale.
                if (_mfcFlow <= 0 || _mfcFlow > _mfcDevice.Scale)
                {
                    EV.PostWarningLog(Module, $"MFC set value {_mfcFlow} not valid");
                    return Result.FAIL;
                }
                _paramFlowSet.Add(0, _mfcFlow);
            }
            _mfcDevice.ResetVerificationData();
            _isPumpDownNeed = true;
            _leakRate = 0;
            // Only the newest leak_check_data row for this module is used, and single quotes in
            // the module name are doubled for the SQL literal. With no rows or a null leak_rate,
            // the leak rate stays 0.
            var dataTable = DataQuery.Query(
                "SELECT * FROM \"leak_check_data\" where \"module_name\" = '" + (Module ?? string.Empty).Replace("'", "''") + "' order by \"operate_time\" DESC;");
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                if (!dataTable.Rows[0]["leak_rate"].Equals(DBNull.Value))
                {
                    _leakRate = Convert.ToDouble(dataTable.Rows[0]["leak_rate"]);
                }
            }

            return Result.RUNNING;
        }

        /// <summary>
        /// Each step call either completes or throws. A break means the step is still pending and
        /// RUNNING is returned, so the next poll resumes at that step. The steps between StartLoop
        /// and EndLoop repeat once per setpoint.
        /// </summary>
        public Result Monitor()
        {
            try
            {
                if (_isPumpDownNeed)
                {
                    ExecuteRoutine((int)RoutineStep.RunPumpRoutine1, _pumpdownRoutine);
                }
                CheckThrottleValveFullOpen((int)RoutineStep.CheckThrottleValveStatus);
                StartLoop((int)RoutineStep.Loop, "", _paramFlowSet.Count, Notify, Stop);
                CheckNeedPumpDown((int)RoutineStep.CheckNeedPumpDown1);
                if (_isPumpDownNeed)
                {
                    ExecuteRoutine((int)RoutineStep.RunPumpRoutine2, _pumpdownRoutine);
                }
                // In ten-point mode the setpoint for this pass is _paramFlowSet[LoopCounter], for
                // example 150 on the third pass with a scale of 500.
                SetGasFlow((int)RoutineStep.SetGasFlow, _mfcIndex, _paramMode == VerifyMode.TenPoint  ? _paramFlowSet[LoopCounter] : _mfcFlow);
                Delay((int)RoutineStep.Delay1, _paramContinuePumpTime);
                CheckFlowStable((int)RoutineStep.CheckFlowStable, _mfcDevice, _flowStableTolerance,
                    _pressureStableTolerance, _stableTime);
                // The fast pump valve is closed only after flow is stable, so the chamber then
                // fills and the pressure rise reflects the MFC flow.
                SetValve((int)RoutineStep.ClosePumpValve, ValveType.FAST_PUMP, false);
                Delay((int)RoutineStep.Delay2, _getBeginPressureDelayTime);
                GetBeginPressure((int)RoutineStep.GetBeginPressure);
                CheckFinished((int)RoutineStep.CheckFinished, _flowTime, _maxPressure);
                CalcMfcCalibration((int)RoutineStep.CalcMfcCalibration, _paramMode == VerifyMode.TenPoint?_paramFlowSet[LoopCounter]: _mfcFlow);
                StopGasFlow((int)RoutineStep.StopGasFlow, _mfcIndex);
                EndLoop((int)RoutineStep.EndLoop, Notify, Stop);
                CheckNeedPumpDown((int)RoutineStep.CheckNeedPumpDown2);
                if (_isPumpDownNeed)
                {
                    ExecuteRoutine((int)RoutineStep.RunPumpRoutine3, _pumpdownRoutine);
                }
			}
			catch (RoutineBreakException)
			{
				return Result.RUNNING;
			}
			catch (RoutineFaildException)
			{
				_verificationDeviceTimer.Stop();
				_chamber.StopAllGases();
                _chamber.SetValveOnOff(ValveType.PROCESS, false);
				_mfcDevice.ResetVerificationData();
                return Result.FAIL;
			}
			return Result.DONE;
		}

		/// <summary>
		/// The base pressure setting is read as an int and compared with the current chamber
		/// pressure. The flag set here decides whether the following pump-down routine runs.
		/// </summary>
		private void CheckNeedPumpDown(int id)
        {
            var res = Execute(id, delegate ()
            {
                Notify("Check " + Module + " need pump down");
                _isPumpDownNeed = _chamber.ChamberPressure > SC.GetValue<int>(Module + ".Pump.PumpBasePressure");
                return true;
            });
            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// The process valve is opened before FlowGas. A false return from FlowGas makes the step
        /// fail, which stops the routine with a failed exception.
        /// </summary>
        private void SetGasFlow(int id, int mfcId, double flow)
		{
			string result = string.Empty;
			var res = Execute(id, delegate()
			{
                Notify($"Set gas {mfcId} flow to {flow} sccm");
                _chamber.SetValveOnOff(ValveType.PROCESS, true);
                if (!_chamber.FlowGas(mfcId, flow))
				{
                    return false;
				}
				else
				{
					return true;
				}
			});
			if (res.Item1)
			{
				if (res.Item2 == Result.FAIL)
				{
                    Stop($"Set gas {mfcId} flow to {flow} sccm failed, for {result}");
                    throw new RoutineFaildException();
				}
				throw new RoutineBreakException();
			}
		}
        /// <summary>
        /// Closes the process valve and sets the flow to 0. A failure here aborts the routine the
        /// same way as SetGasFlow.
        /// </summary>
        private void StopGasFlow(int id, int mfcId)
        {
            string result = string.Empty;
            var res = Execute(id, delegate ()
            {
                Notify($"Stop gas {mfcId} flow");
                _chamber.SetValveOnOff(ValveType.PROCESS, false);
                if (!_chamber.FlowGas(mfcId, 0))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            });
            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    Stop($"Stop gas {mfcId} flow failed, for {result}");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }
        /// <summary>
        /// The flow is 273.15*V/((273.15+T)*760000) * (dP/dt - leak), with dt in minutes. For
        /// example, V=10000, T=26.85, a rise of 5000 in 1 minute and no leak gives about 59.9.
        /// Against a setpoint of 60 that is a deviation of -0.17%.
        /// </summary>
        private void CalcMfcCalibration(int id, float flow)
		{
			Execute(id, delegate()
			{
                _mfcActualFlow = 273.15 * _chamberVolume / ((273.15 + _gasTemperature) * 760000d) *
                    ((_endPressure - _beginPressure) / _elapsedTime - _leakRate);
                
                EV.PostInfoLog(Module, $"Calculate flow: calculate flow={_mfcActualFlow}, setpoint={flow}, " +
					string.Format("begin pressure(torr)={0:f3}, end pressure(torr)={1:f3},", _beginPressure, _endPressure) +
                    string.Format("elapsed time(minute)={0:f3}", _elapsedTime));
                double deviation = (Math.Abs(_mfcActualFlow) - Math.Abs(flow)) / Math.Abs(flow) * 100;
                // A deviation beyond the limit only posts a warning and is recorded as
                // unsuccessful; the routine keeps going.
                bool success = Math.Abs(deviation) <= Math.Abs(_maxDeviation);
                if (!success)
                {
                    EV.PostWarningLog(Module, $"MFC {_mfcDevice.DisplayName} verify failed, deviation is {deviation}%, exceed max tolerance {_maxDeviation}%");
                }
                if (_paramMode == VerifyMode.TenPoint)
                {
					_calibrationResult[flow] = Tuple.Create((float)_mfcActualFlow, (float)_elapsedTime);
					// The elapsed minutes are multiplied by 60 to report seconds. The completion
					// flag is true only once the tenth distinct setpoint is stored.
					_mfcDevice.SetVerificationResult(flow, 
                        (float)_mfcActualFlow, 
                        _calibrationResult.Count == 10, 
                        _elapsedTime*60,
                        deviation,
                        success);
                }
                else
                {
                    _mfcDevice.SetVerificationResult(flow, 
                        (float)_mfcActualFlow,
                        true,
                        _elapsedTime*60,
                        deviation,
                        success);
                }
                return true;
			});
		}
		/// <summary>
		/// Runs after the pump valve is closed and the short delay. It overwrites the pressure
		/// taken in CheckFlowStable and restarts the timer, so the measured rise starts from a
		/// sealed chamber.
		/// </summary>
		private void GetBeginPressure(int id)
		{
			var ret = Execute(id, () =>
			{
                Notify("Get begin pressure " + _chamber.ChamberPressure.ToString("f1"));
                _beginPressure = _chamber.ChamberPressure;
				_verificationDeviceTimer.Start(0);
				return true;
			});
		}
		/// <summary>
		/// Passes once more than `time` seconds have elapsed and the pressure is still within
		/// pressureStable of the snapshot. The relative flow error |SetPoint-FeedBack|/SetPoint
		/// must also be below flowStable. With time=1, stability must hold after 1 s, and the step
		/// times out after 2 s.
		/// </summary>
		private void CheckFlowStable(int id, MfcBase mfc, float flowStable, float pressureStable, int time)
		{
			var ret = ExecuteAndWait(id, delegate()
			{
				Notify("Check " + mfc.Name + " flow stable");
				_verificationDeviceTimer.Start(0);
                _beginPressure = _chamber.ChamberPressure;
				return true;
			}, delegate()
			{
                // The timer counts milliseconds, so seconds are multiplied by 1000.
                if (_verificationDeviceTimer.GetElapseTime() > time * 1000 
                    && Math.Abs(_chamber.ChamberPressure - _beginPressure) <= pressureStable
                    && Math.Abs(mfc.SetPoint - mfc.FeedBack) / mfc.SetPoint < flowStable)
                {
                    return true;
                }
				return false;
			}, time * 2 * 1000);//最多延长2倍的时间等待

			if (ret.Item1)
			{
				if (ret.Item2 == Result.FAIL)
				{
					Stop($"Check {mfc.Name} flow {mfc.SetPoint} stable failed.");
                    throw new RoutineFaildException();
				}
                if (ret.Item2 == Result.TIMEOUT)
                {
                    Stop($"Check {mfc.Name} flow stable timeout in {time*2} seconds");
                    throw new RoutineFaildException();
                }
				throw new RoutineBreakException();
			}
		}

		/// <summary>
		/// Ends the rise when the timer passes flowTime seconds or the chamber pressure divided by
		/// 1000 exceeds maxPressure, whichever comes first. It then captures the end pressure and
		/// elapsed minutes. With flowTime=60, a full run gives 1.0 minute, and the timeout is 120
		/// s.
		/// </summary>
		private void CheckFinished(int id, double flowTime, double maxPressure)
        {
            var ret = ExecuteAndWait(id, delegate ()
			{
				Notify("Check finished one point");
                return true;
            }, delegate ()
			{
				if ( _verificationDeviceTimer.GetElapseTime() > flowTime * 1000
                    || _chamber.ChamberPressure/1000 > maxPressure)
				{
                    _endPressure = _chamber.ChamberPressure;
                    _elapsedTime = _verificationDeviceTimer.GetElapseTime() / 60000.0;
					return true;
				}
				return false;
			}, flowTime * 2 * 1000);//最多延长2倍的时间等待
			if (ret.Item1)
			{
				if (ret.Item2 == Result.FAIL)
				{
					throw new RoutineFaildException();
				}
                if (ret.Item2 == Result.TIMEOUT)
                {
                    Stop($"Check finished one point can not finished in {flowTime * 2} seconds");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
			}
		}
		/// <summary>
		/// The same cleanup as the failure path in Monitor: stop the timer and gases, close the
		/// process valve and clear the device's verification data.
		/// </summary>
		public void Abort()
		{
			_verificationDeviceTimer.Stop();
			_chamber.StopAllGases();
            _chamber.SetValveOnOff(ValveType.PROCESS, false);
            _mfcDevice.ResetVerificationData();
        }
    }

}
