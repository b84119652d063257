/*
 * Base class for plasma chamber routines: each protected step method drives the shared JetPM
 * object stored in _chamber and reports through Notify and Stop. Most steps call ExecuteAndWait
 * with a step id, a command lambda, a condition lambda polled against chamber feedback, and a
 * limit in milliseconds. They then turn the returned Tuple<bool, Result> into control flow: when
 * Item1 is false the method returns and the caller moves on, otherwise it throws
 * RoutineFaildException or RoutineBreakException. The constructor must run first, since it fixes
 * Module, _chamber and the configured timeouts. StartLoop and EndLoop are meant to bracket
 * repeated steps, and End logs the elapsed time.
 */
using System;
using MECF.Framework.Common.Equipment;
using VirgoCommon;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using VirgoRT.Devices;
using ValveType = VirgoRT.Devices.ValveType;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// All JET Modules Common Routines are defined here
    /// </summary>
    class PMRoutineBase : ModuleRoutine
    {
        /// <summary>
        /// 显示在UI Command 页面上面
        /// </summary>
        public string Display { get; set; }
        /// <summary>
        /// 运行在这个 Chamber 里面的 Wafer ID
        /// </summary>
        public string WaferID { get; set; }
        /// <summary>
        /// 打开气体阀时间限制
        /// 单位：秒
        /// </summary>
        private int dOpenGasValveTimeout = 1;
        /// <summary>
        /// 关闭气体阀时间限制
        /// 单位：秒
        /// </summary>
        public int dCloseGasValveTimeout = 2;
        /// <summary>
        /// 幅板开关超时
        /// 单位：秒
        /// </summary>
        protected int valveOpenCloseTimeout = 2;

        /// <summary>
        /// Default trip pressure for this class and its subclasses. The constructor leaves it at
        /// 80.
        /// </summary>
        protected int _PressureTrip1 = 80;// 当前工序无泵启动，当压力大于这个值时就开始启动泵

        protected bool bUINotify = true;// UI 上是否显示日志提示, 可以通过此变量临时屏蔽 UI 的工艺日志提示

        /// <summary>
        /// Readonly and set once in the constructor. Every check, wait and valve command in this
        /// class reads or writes the chamber through this reference.
        /// </summary>
        protected readonly JetPM _chamber;// JetPM 对象
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="chamber"></param>
        protected PMRoutineBase(JetPM chamber)
            : base()
        {
            // Module is assigned before the SC lookups below because their keys are built from it,
            // as "{Module}.OpenGasValveTimeout" and so on.
            this.Module = chamber.Module.ToString();
            this._chamber = chamber;
            this.bUINotify = true;
            // The three configured values always replace the field initializers (1, 2 and 2). The
            // key names differ from the field names: the close-gas limit comes from
            // TimeLimitOfCloseGasValve, and the slit-valve limit comes from
            // OpenCloseSlitValveTimeout.
            this.dOpenGasValveTimeout = SC.GetValue<int>($"{this.Module}.OpenGasValveTimeout");
            this.dCloseGasValveTimeout = SC.GetValue<int>($"{this.Module}.TimeLimitOfCloseGasValve");
            this.valveOpenCloseTimeout = SC.GetValue<int>($"{this.Module}.OpenCloseSlitValveTimeout");
        }
        /// <summary>
        /// 检查 Chamber Lid
        /// </summary>
        public Result CheckLid()
        {
            // Unlike the ExecuteAndWait steps, this check does not throw. It records the reason
            // with Stop and returns STOP, so the caller decides what to do with the result.
            if (!this._chamber.IsLidClosed)
            {
                this.Stop("Chamber 盖子必须关");
                return Result.STOP;
            }
            return Result.DONE;
        }
        /// <summary>
        /// 检查 Chamber Slit Door
        /// </summary>
        protected Result CheckSlitDoor()
        {
            if (!this._chamber.IsSlitDoorClosed)
            {
                this.Stop("传送门必须关");
                return Result.STOP;
            }
            return Result.DONE;
        }
        /// <summary>
        /// 检查 Chamber Pump
        /// </summary>
        protected Result CheckDryPump()
        {
            // The running flag is tested before the error flag, so a pump that is both stopped and
            // faulted is reported as not started.
            if (!this._chamber.IsPumpRunning)
            {
                this.Stop("泵没有启动");
                return Result.STOP;
            }
            if (this._chamber.HasPumpError)
            {
                this.Stop("泵状态有错误");
                return Result.STOP;
            }
            return Result.DONE;
        }

        /// <summary>
        /// 完全打开蝶阀
        /// </summary>
        /// <param name="id"></param>
        /// <exception cref="RoutineFaildException"></exception>
        /// <exception cref="RoutineBreakException"></exception>
        public void CheckThrottleValveFullOpen(int id)
        {
            // Uses a fixed limit of 2000 * 10 = 20000 ms instead of a configured one. The command
            // is sent once and the position is then polled.
            var result = this.ExecuteAndWait<int>(id,
                () => //Action<1>
                {
                    this.Notify("完全打开蝶阀");
                    this._chamber.FullOpenTV(); //write back 
                    return true;
                },
                //Func<2>()
                () =>
                {
                    // Any position of 98 or more counts as fully open. For example, 97.5 keeps the
                    // wait going and 98.0 ends it.
                    if (this._chamber.TVPosition >= 98f)
                    {
                        this.Notify("蝶阀已经完全打开");
                        return true;
                    }
                    else
                        return false;
                },
                    2000 * 10);
            //Func<3>() is not used
            //检查结果
            if (result.Item1)
            {
                // Shared result pattern: STOP means the step failed, and ABORT, whose message here
                // says timeout, also fails the routine after Stop records a reason. Any other
                // result while Item1 is true throws RoutineBreakException.
                if (result.Item2 == Result.STOP)
                {
                    this.Stop("无法打开蝶阀");
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    this.Stop("启动蝶阀超时");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();//当前步骤无法rerun ,从下一个开始
            }
        }

        /// <summary>
        /// 检查 CDA， 是否 OK, 不给气的话就会停止
        /// </summary>
        protected Result CheckCDA()
        {
            if (!this._chamber.IsCDA_OK)
            {
                this.Stop("CDA 压力信号不正确");
                return Result.STOP;
            }
            return Result.DONE;
        }
        /// <summary>
        /// 关闭所有的阀门
        /// </summary>
        protected void CloseAllValve(int id, int time)
        {
            // The condition is always true, so the wait ends on its first check after CloseValves
            // is sent. time (seconds) only bounds that wait, e.g. 5 gives 5000 ms.
            var result = this.ExecuteAndWait(id,
                () => //Action<1>
                {
                    this.Notify("关闭所有的阀门");
                    this._chamber.CloseValves();
                    return true;
                },
                //Func<2>
                () => true
                    , time * 1000); //Func<3> is not used
            // STOP and ABORT both throw RoutineFaildException here without a Stop message, so no
            // reason text is recorded by this method.
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// 设置Valve
        /// </summary>
        protected void SetValve(int id, ValveType vlv, bool bOpen)
        {
            // The valve command is sent before the notification. The limit is a fixed 500 ms
            // whatever the valve type.
            var result = this.ExecuteAndWait<int>(id,
                () =>
                {
                    //Action<1>
                    this._chamber.SetValveOnOff(vlv, bOpen);
                    this.Notify($"{(bOpen ? "打开" : "关闭")} {vlv} 阀");
                    return true;
                },
                () =>
                {
                    // Only FAST_PUMP and SOFT_PUMP have position feedback checked here. Every
                    // other ValveType, in either direction, satisfies the condition immediately.
                    if (vlv == ValveType.FAST_PUMP && bOpen)
                        return this._chamber.IsFastPumpOpened;
                    else if (vlv == ValveType.FAST_PUMP && !bOpen)
                        return !this._chamber.IsFastPumpOpened;
                    else if (vlv == ValveType.SOFT_PUMP && bOpen)
                        return this._chamber.IsSoftPumpOpened;
                    else if (vlv == ValveType.SOFT_PUMP && !bOpen)
                        return !this._chamber.IsSoftPumpOpened;
                    else
                        return true;
                }, 500);
            // Whatever Result comes back while the step is pending, this method throws only
            // RoutineBreakException and never RoutineFaildException.
            if (result.Item1)
            {
                throw new RoutineBreakException();
            }
        }
        /// <summary>
        /// 检查当前 ATM 信号
        /// </summary>
        /// <param name="id"></param>
        /// <param name="on"></param>
        /// <param name="time">秒</param>
        /// <returns></returns>
        /// <exception cref="RoutineFaildException"></exception>
        /// <exception cref="RoutineBreakException"></exception>
        protected void CheckATM(int id, bool on, int time)
        {
            var result = this.ExecuteAndWait<int>(id,
                () => //Action<1>
                {
                    // The action only announces the wait. Nothing is commanded, so the step is a
                    // pure wait on the ATM input.
                    this.Notify($"等待 ATM 信号 {(on ? "ON" : "OFF")}");
                    return true;
                },
                () => //Func<2>
                {
                    // on picks the signal state that ends the wait: true waits for IsATM, false
                    // waits for its absence.
                    return on ? this._chamber.IsATM : !this._chamber.IsATM;
                }, time * 1000);
            if (result.Item1)
            {
                //Func<3> is not used
                if (result.Item2 == Result.STOP || result.Item2 == Result.ABORT)
                {
                    // The message reads IsATM again at failure time, so it shows the state
                    // actually seen when the step gave up.
                    this.Stop($"ATM 信号仍然 {(_chamber.IsATM ? "ON" : "OFF")}");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }
        /// <summary>
        /// 等到下面的压力 Pressure 接近给定的压力
        /// </summary>
        /// <param name="id">step Id</param>
        /// <param name="targetPressure">压力值</param>
        /// <param name="morethan">false: 小于 targetPressure, true: 大于 targetPressure</param>
        /// <param name="time">秒</param>
        protected void CheckPressure(int id, int targetPressure, bool morethan, int time)
        {
            // time is in seconds and is converted to milliseconds, e.g. 30 becomes 30000.
            var result = this.ExecuteAndWait<int>(id,
                () =>
                {
                    //Action<1>
                    this.Notify($"等待压力{(morethan ? "上升" : "下降")} 到 {targetPressure:N} mTorr");
                    return true;
                },
                () =>
                {
                    //Func<2>
                    bool retVal = false;
                    // Both directions use a strict comparison. With targetPressure 100, a reading
                    // of exactly 100 satisfies neither branch, so the wait continues.
                    if (morethan)
                    {
                        //当ChamberPressure大于指定的大小（即：targetPressure），返回true
                        retVal = (this._chamber.ChamberPressure > targetPressure);
                    }
                    else
                    {
                        retVal = (this._chamber.ChamberPressure < targetPressure);
                    }
                    if (retVal)
                    {
                        this.Notify($"压力已经到达 {targetPressure:N} mTorr");
                    }
                    return retVal;
                }, time * 1000);
            //Func<3> is not used
            //检查结果
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    // The STOP message shows the raw pressure and target values, while the ABORT
                    // message below converts to Torr.
                    this.Stop($"当前压力 [{_chamber.ChamberPressure}], 无法到达 [{targetPressure}]");
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    // Multiplying by 0.001 turns the mTorr reading into Torr, shown with two
                    // decimals. For example, 1234 mTorr prints as 1.23.
                    this.Stop($"检测压力超时, 当前压力 [{_chamber.ChamberPressure * 0.001:F2}] Torr");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }
        /// <summary>
        /// 检查 Foreline 压力, 小于某个值
        /// </summary>
        /// <param name="id"></param>
        /// <param name="target"></param>
        /// <param name="time"></param>
        protected void CheckForeline(int id, uint target, int time)
        {
            var result = this.ExecuteAndWait<int>(id,
                () => //Action<1>
                {
                    this.Notify($"Check foreline pressure, 目标 {target} mTorr");
                    return true;
                },
                () => //Func<2>
                {
                    // The foreline reading must fall strictly below the unsigned target. A target
                    // of 0 therefore cannot be met, and the step ends only by timeout.
                    return (this._chamber.ForelinePressure < target);
                }, time * 1000);
            //Func<3> is not used
            //检查结果
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    // A STOP result fails the step without a Stop message. Only the timeout path
                    // records the foreline reading.
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    this.Stop($"检查Foreline 压力超时, 当前Foreline 压力值 {_chamber.ForelinePressure}");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// This overload waits on the numeric chamber pressure, whereas the two-argument CheckVAC
        /// waits on the IsVAC signal. The action does nothing, and neither failure path calls Stop.
        /// </summary>
        protected void CheckVAC(int id, double targetPressure, int time)
        {
            var result = this.ExecuteAndWait<int>(id,
                () => //Action<1>
                {
                    return true;
                },
                () => //Func<2>
                {
                    // Strictly below the target ends the wait. The notification fires only on the
                    // check that succeeds.
                    if (this._chamber.ChamberPressure < targetPressure)
                    {
                        this.Notify($"Pump below [{targetPressure}]");
                        return true;
                    }
                    else
                        return false;
                }, time * 1000);
            //Func<3> is not used
            //检查结果
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// 检查当前 VAC 信号
        /// </summary>
        /// <param name="id"></param>
        /// <param name="time">秒</param>
        /// <returns></returns>
        /// <exception cref="RoutineFaildException"></exception>
        /// <exception cref="RoutineBreakException"></exception>
        protected void CheckVAC(int id, int time)
        {
            var result = this.ExecuteAndWait<int>(id,
                () => //Action<1>
                {
                    return true;
                },
                () => //Func<2>
                {
                    // Ends the wait as soon as the IsVAC flag is set, independent of any pressure
                    // threshold.
                    return this._chamber.IsVAC;
                }, time * 1000);
            if (result.Item1)
            {
                //Func<3> is not used
                if (result.Item2 == Result.STOP)
                {
                    this.Stop("VAC真空信号 NOT ON");
                    throw new RoutineFaildException();
                }
                else if (Result.ABORT == result.Item2)
                {
                    // The timeout message includes the chamber pressure read at that moment, which
                    // helps tell a slow pump-down from a missing signal.
                    this.Stop($"VAC 真空信号超时, 当前压力 {_chamber.ChamberPressure}");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }


        /// <summary>
        /// 设置Lift Pin up/down
        /// </summary>
        public void SetLiftPinUpDown(int id, bool isUp, int timeout)
        {
            var result = this.ExecuteAndWait<int>(id,
                () => //Action<1>
                {
                    this.Notify("设置 lift pin " + this._chamber.Name + " " + (isUp ? "升" : "降"));
                    // Up maps to MovementPosition.FORWARD and down to REVERSE. If the chamber
                    // rejects the request, Stop records the device's reply text and the action
                    // returns false instead of true.
                    if (!_chamber.SetLiftPin(isUp ? MovementPosition.FORWARD : MovementPosition.REVERSE, out var reply))
                    {
                        this.Stop(reply);  //Set lift pin rejected: xxx.
                        return false;
                    }
                    return true;
                },
                () => //Func<2>
                {
                    // Completion is judged by the chamber's own lift-up or lift-down check, polled
                    // until true or until timeout seconds (multiplied by 1000) pass.
                    return isUp
                     ? this._chamber.CheckLiftUp()
                     : this._chamber.CheckLiftDown();
                }, timeout * 1000);
            //Func<3> //is not used
            //检查结果
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    // Only the timeout path adds a message. A STOP result, such as the rejection
                    // above, already has its reason recorded by Stop.
                    this.Stop($"无法 {(isUp ? "Up" : "Down")} lift pin in {timeout} seconds");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }

        #region End Routine
        /// <summary>
        /// 结束时可以做些事情
        /// </summary>
        protected void End(int id)
        {
            // The result of Execute is not examined, so End never throws. It only logs.
            var result = this.Execute(id, () =>
            {
                // GetElapseTime is treated as milliseconds. For example, 125000 ms gives TimeSpan
                // parts of 2 minutes 5 seconds. Minutes is the 0-59 component, so any whole hours
                // are not shown.
                double time = this.counter.GetElapseTime();
                TimeSpan tt = TimeSpan.FromMilliseconds(time);
                string logStr = $"完成 in {tt.Minutes} minutes {tt.Seconds} seconds";
                this.Notify(logStr);
                return true;
            });
        }
        #endregion

        /// <summary>
        /// Abort whole PM
        /// </summary>
        public virtual void Abort()
        {
            // Abort is not a numbered step and throws nothing. It switches off source and bias
            // power and stops all gases. Subclasses may override it to do more.
            this._chamber.GeneratorPowerOn(false);
            this._chamber.GeneratorBiasPowerOn(false);
            this._chamber.StopAllGases();
        }

        /// <summary>
        /// 延时关闭阀门
        /// </summary>
        public void CloseValve(int stepId, float delayTime)
        {
            // delayTime is in seconds and is converted to milliseconds before Delay, e.g. 1.5
            // becomes 1500. The lambda closes the purge, fast-vent and process valves.
            var result = this.Delay(stepId,
                () =>
                {
                    this.Notify("Vent End Close Vent Valve");
                    _chamber.SetValveOnOff(ValveType.PURGE, false);
                    _chamber.SetValveOnOff(ValveType.FAST_VENT, false);
                    _chamber.SetValveOnOff(ValveType.PROCESS, false);
                    return true;
                }, (double)(delayTime * 1000f));
            if (result.Item1)
            {
                // Only STOP counts as failure here. Any other pending result breaks the pass.
                if (result.Item2 == Result.STOP)
                    throw new RoutineFaildException();
                else
                    throw new RoutineBreakException();
            }
        }
        /// <summary>
        /// 启动循环序列
        /// </summary>
        protected void StartLoop(int id, string name, int count, Action<string> notify, Action<string> error)
        {
            // LoopCounter + 1 makes the first pass print as loop 1. The count is passed to
            // base.Loop, which does the iteration bookkeeping.
            var r = base.Loop(id, () =>
            {
                //loop次数每次都会打印
                this.Notify($"{name} 循环 {LoopCounter + 1}");
                return true;
            }, count);
            // Only STOP throws. Any other pending result returns normally, unlike most steps in
            // this class.
            if (r.Item1)
            {
                if (r.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
            }
        }

        /// <summary>
        /// 结束循环序列
        /// </summary>
        protected void EndLoop(int id, Action<string> notify, Action<string> error)
        {
            // The lambda always returns true, so this step adds no condition of its own. A pending
            // result throws RoutineBreakException unless it is STOP, which fails the routine.
            var r = base.EndLoop(id, () => { return true; });
            if (r.Item1)
            {
                if (r.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// 抽气直到压力满足一定的值
        /// 抽气速度与压力有关，无法控制
        /// </summary>
        /// <param name="target">小于targt后，进入下一步</param>
        /// <param name="timeLimit">秒</param>
        /// <param name="isStopPumpOnceDone">到达后是否关闭 fast pump</param>
        protected void CyclePump(int id, int target, int timeLimit, bool isStopPumpOnceDone)
        {
            Tuple<bool, Result> result = this.ExecuteAndWait(id,
                () => //Action <1>
                {
                    // The process, purge and fast-vent valves are closed in the same action that
                    // opens the fast pump, so the chamber is not vented and pumped at once.
                    this.Notify($"Pumping to {target} mTorr");
                    _chamber.SetValveOnOff(ValveType.PROCESS, false);
                    _chamber.SetValveOnOff(ValveType.PURGE, false);
                    _chamber.SetValveOnOff(ValveType.FAST_VENT, false);
                    _chamber.SetValveOnOff(ValveType.FAST_PUMP, true);
                    return true;
                },
                () =>//Func<2>
                {
                    // Strictly below target ends the wait. If isStopPumpOnceDone is true, the fast
                    // pump valve is closed inside the condition, on the same check that first
                    // meets the target.
                    if (this._chamber.ChamberPressure < target)
                    {
                        if (isStopPumpOnceDone)
                        {
                            _chamber.SetValveOnOff(ValveType.FAST_PUMP, false);
                        }
                        return true;
                    }
                    return false;
                },
                timeLimit * 1000);
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    // The timeout message reports the target and timeLimit in seconds. The fast
                    // pump is not closed on this path.
                    this.Stop($"Pump 压力无法到达 {target} in time {timeLimit}");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }
        /// <summary>
        /// Vent 直到压力满足一定的值
        /// </summary>
        /// <param name="target">大于target后，进入下一步</param>
        /// <param name="timeLimit">秒</param>
        protected void CycleVent(int id, int target, int timeLimit, bool isStopVentOnceDone)
        {
            Tuple<bool, Result> result = this.ExecuteAndWait(id,
             () => //Action<1>
             {
                 this.Notify($"Venting to {target} mTorr");
                 // The fast pump is closed before the process and purge valves open. The fast-vent
                 // valve is not opened by this action, although it is closed again when venting
                 // ends.
                 _chamber.SetValveOnOff(ValveType.FAST_PUMP, false);
                 _chamber.SetValveOnOff(ValveType.PROCESS, true);
                 _chamber.SetValveOnOff(ValveType.PURGE, true);
                 return true;
             },
             () =>//Func<2>
             {
                 // Venting reads ChamberPressurePressure, not the ChamberPressure property that
                 // the pump and pressure checks use.
                 var currentPressure = this._chamber.ChamberPressurePressure;
                
                 // Strictly above target ends the wait. With isStopVentOnceDone set, all three
                 // vent-side valves are shut on that same check.
                 if (currentPressure > target)
                 {
                     if (isStopVentOnceDone)
                     {
                         _chamber.SetValveOnOff(ValveType.PROCESS, false);
                         _chamber.SetValveOnOff(ValveType.PURGE, false);
                         _chamber.SetValveOnOff(ValveType.FAST_VENT, false);
                     }
                     return true;
                 }
                 else
                 {
                     return false;
                 }
             },
                 timeLimit * 1000);
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    this.Stop($"Purge 压力无法到达 {target} in purge time {timeLimit}");
                    // The same flag governs cleanup after a timeout. When it is false, the vent
                    // valves opened by the action stay as they are when the routine fails.
                    if (isStopVentOnceDone)
                    {
                        _chamber.SetValveOnOff(ValveType.PROCESS, false);
                        _chamber.SetValveOnOff(ValveType.PURGE, false);
                        _chamber.SetValveOnOff(ValveType.FAST_VENT, false);
                    }
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// 检查底座的温度
        /// </summary>
        /// <param name="target"></param>
        /// <param name="time">秒</param>
        protected void CheckSubstrateTemp(int id, double target, int time, double tolerance)
        {
            Tuple<bool, Result> result = ExecuteAndWait(id,
                () => // Action <1>
                {
                    // A feedback reading above target is only reported. The setpoint is still
                    // written on the next line either way.
                    if (this._chamber.SubstrateTempFB > target)
                    {
                        this.Notify($"当前温度{_chamber.SubstrateTempFB} ℃, 大于目标 {target.ToString()} ℃");

                    }
                    _chamber.HeatSubstrate(target);//底座加热：设定温度 = target
                    Notify($"检查底座温度值,当前温度{this._chamber.SubstrateTempFB} ℃, 目标 {target.ToString()} ℃");
                    return true;
                },
                () => // Func <2>
                {
                    // A target within 0.1 of zero, e.g. 0.05, is treated as met at once, whatever
                    // the measured temperature.
                    if (Math.Abs(target) <= 0.1)
                    {
                        return true;
                    }
                    // The tolerance band is inclusive. With target 60 and tolerance 2, any reading
                    // from 58 to 62 ends the wait.
                    if (Math.Abs(this._chamber.SubstrateTempFB - target) <= tolerance)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                },
                time * 1000);
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    this.Stop($"检查底座温度超时, 当前底座温度值 {this._chamber.SubstrateTempFB}");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// 检查水冷温度
        /// </summary>
        /// <param name="target"></param>
        /// <param name="time"></param>
        protected void CheckCoolantTemp(int id, double target, double offset, int time, double tolerance)
        {
            Tuple<bool, Result> result = ExecuteAndWait(id,
                () => // Action <1>
                {
                    if (this._chamber.CoolantOutletTempFB > target)
                    {
                        this.Notify($"水冷当前温度{_chamber.CoolantOutletTempFB} ℃, 大于目标 {target.ToString()} ℃");

                    }
                    // Passes both target and offset to the chiller. Only target is used in the
                    // tolerance check below.
                    _chamber.HeatChiller(target, offset);//水冷加热：设定温度, 偏移值 
                    this.Notify($"检查水冷温度值,当前温度{_chamber.CoolantOutletTempFB} ℃, 目标 {target.ToString()} ℃");
                    return true;
                },
                () => // Func <2>
                {
                    // As for the substrate, a target within 0.1 of zero (no temperature given)
                    // counts as reached at once.
                    if (Math.Abs(target) <= 0.1)
                    {
                        return true;
                    }
                    // The chiller status must be good before the temperature is even compared, so
                    // a good reading from a faulted chiller does not count.
                    if (!this._chamber.CheckChillerStatus())
                    {
                        return false;
                    }
                    return Math.Abs(this._chamber.CoolantOutletTempFB - target) <= tolerance;
                },
                 time * 1000);

            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    // On timeout, the chiller status is checked again to pick the message: a
                    // connection or error problem, or a temperature that did not settle.
                    if (!this._chamber.CheckChillerStatus())
                    {
                        this.Stop($"Chiller not connected or in error");
                    }
                    else
                    {
                        this.Stop($"检查水冷温度超时, 当前水冷温度值 {_chamber.CoolantOutletTempFB}");
                    }
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }

        // Open slit door
        protected void SetSlitDoor(int id, bool isOpen, int timeout)
        {
            var result = this.ExecuteAndWait<int>(id,
                () =>
                {
                    //Action<1>
                    this.Notify($"设置传送门 {this._chamber.Name} {(isOpen ? "开" : "关")}");
                    // The reply from SetSlitDoor is discarded, unlike the lift-pin step. Success
                    // depends only on the polled door check.
                    _chamber.SetSlitDoor(isOpen, out _);
                    return true;
                },
                () =>
                {
                    //Func<2>
                    return isOpen
                      ? _chamber.CheckSlitDoorOpen()
                      : _chamber.CheckSlitDoorClose();
                }, timeout * 1000);
            //Func<3> is not used
            //检查结果
            if (result.Item1)
            {
                if (result.Item2 == Result.STOP)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.ABORT)
                {
                    // timeout is in seconds, and the same value multiplied by 1000 was the wait
                    // limit passed above.
                    this.Stop($"无法 {(isOpen ? "开" : "关")} 传送门 in {timeout} seconds");
                    throw new RoutineFaildException();
                }
                else
                    throw new RoutineBreakException();
            }
        }

        /// <summary>Returns when the step is done; otherwise fails (Stop with timeoutMessage on a timeout) or breaks the pass.</summary>
        protected void CheckResult(Tuple<bool, Result> result, string timeoutMessage)
        {
            // Item1 false means the step is finished and nothing is thrown.
            if (!result.Item1)
                return;
            // This helper tests Result.FAIL and Result.TIMEOUT, unlike the STOP and ABORT pairs
            // tested in the methods above. Callers pass in a tuple produced elsewhere.
            if (result.Item2 == Result.FAIL)
                throw new RoutineFaildException();
            if (result.Item2 == Result.TIMEOUT)
            {
                Stop(timeoutMessage);
                throw new RoutineFaildException();
            }
            // Any other Result while the step is pending, including STOP or ABORT, ends in
            // RoutineBreakException.
            throw new RoutineBreakException();
        }
    }
}
