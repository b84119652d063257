/*
 * Drives a device through an ON and an OFF digital output and reads its two feedback inputs to
 * derive its position. SetCylinder writes the outputs as a complementary pair, records the
 * commanded state in _operation and arms _timer. Monitor runs each scan; once that timer expires,
 * it alarms if the feedback state differs from the command. While no command is timing, Monitor
 * instead alarms when the output pair drifts away from _operation, then adopts the new outputs.
 * Initialize must run to publish the data item and the Open, Close and SetState operations, and
 * SetCylinder and Monitor share _locker.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using System;
using System.Xml;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Common.DeviceData;

namespace VirgoRT.Devices
{
    public class IoCylinder : BaseDevice, IDevice
    {
        /// <summary>
        /// Any of these channels may be null when the XML node does not map it; the feedback and
        /// setpoint properties read a missing channel as false.
        /// </summary>
        readonly DIAccessor _diON;
        readonly DIAccessor _diOFF;
        readonly DOAccessor _doON;
        readonly DOAccessor _doOFF;

        /// <summary>
        /// SetCylinder arms this with 5000. While it runs, Monitor does no comparison; on expiry,
        /// Monitor compares feedback with the command.
        /// </summary>
        DeviceTimer _timer = new DeviceTimer();
        /// <summary>
        /// Edge triggers. _trigReset fires once when the output code first differs from _operation,
        /// and _trigError fires once when State first becomes Error. Reset re-arms both.
        /// </summary>
        R_TRIG _trigReset = new R_TRIG();
        R_TRIG _trigError = new R_TRIG();

        /// <summary>
        /// Filled by each output Check call; SetCylinder copies it into its reason.
        /// </summary>
        string _error = null;
        /// <summary>
        /// Serialises SetCylinder against the timer and _operation handling in Monitor.
        /// </summary>
        private object _locker = new object();

        /// <summary>
        /// Commanded state, Open or Close after SetCylinder; Monitor resyncs it from SetPoint.
        /// </summary>
        private CylinderState _operation;

        public bool EnableOpen { get; set; }
        public bool EnableClose { get; set; }


        /// <summary>
        /// Encodes the output pair as a number: ON only gives 1, OFF only 0, neither 2, both 3.
        /// Monitor casts this code straight to CylinderState, so these numbers are read as that
        /// enum's values.
        /// </summary>
        public int SetPoint
        {
            get
            {
                if (_doON.Value && _doOFF.Value) return 3;
                else if (_doON.Value && !_doOFF.Value) return 1;
                else if (!_doON.Value && _doOFF.Value) return 0;
                else if (!_doON.Value && !_doOFF.Value) return 2;
                else return 2;
            }
        }

        public CylinderState State
        {
            get
            {
                if (_diON != null && _diOFF != null)
                {
                    // Both inputs on gives Error, ON only Open, OFF only Close, neither Unknown. A
                    // missing input also gives Unknown.
                    if (ONFeedback && _diOFF.Value) return CylinderState.Error;
                    else if (ONFeedback && !_diOFF.Value) return CylinderState.Open;
                    else if (!ONFeedback && _diOFF.Value) return CylinderState.Close;
                    else if (!ONFeedback && !_diOFF.Value) return CylinderState.Unknown;
                }
                return CylinderState.Unknown;
            }
        }


        public bool ONFeedback
        {
            get { return _diON != null && _diON.Value; }
        }
         public bool OFFFeedback
        {
            get { return _diOFF != null && _diOFF.Value; }
        }

        public bool ONSetPoint
        {
            get { return _doON != null && _doON.Value; }
            private set
            {
                if (_doON != null)
                {
                    // Check decides whether the write is allowed and fills _error; a refused write
                    // is logged and the output keeps its old value.
                    if (!_doON.Check(value, out this._error))
                        LOG.Write(this._error);
                    else
                        _doON.Value = value;
                }
            }
        }
        public bool OFFSetPoint
        {
            get { return _doOFF != null && _doOFF.Value; }
            private set
            {
                if (_doOFF != null)
                {
                    // Same rule as ONSetPoint: a write refused by Check is only logged.
                    if (!_doOFF.Check(value, out this._error))
                        LOG.Write(this._error);
                    else
                        _doOFF.Value = value;
                }
            }
        }

        /// <summary>
        /// Built fresh on every read of the DeviceData item published in Initialize.
        /// </summary>
        private AITCylinderData DeviceData
        {
            get
            {
                var data = new AITCylinderData
                {
                    Module = Module,
                    DeviceName = Name,
                    DeviceSchematicId = base.DeviceID,
                    DisplayName = base.Display,
                    OpenFeedback = ONFeedback,
                    CloseFeedback = OFFFeedback,
                    OpenSetPoint = ONSetPoint,
                    CloseSetPoint = OFFSetPoint
                };

                return data;
            }
        }

        public IoCylinder(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            // Stays Unknown until the first SetCylinder call or a Monitor resync.
            _operation = CylinderState.Unknown;

            _diON = ParseDiNode("diON", node, ioModule);
            _diOFF = ParseDiNode("diOFF", node, ioModule);
            _doON = ParseDoNode("doON", node, ioModule);
            _doOFF = ParseDoNode("doOFF", node, ioModule);
        }

        public bool Initialize()
        {
            DATA.Subscribe(Module + "." + Name + ".DeviceData", () => DeviceData);
            // The Open and Close handlers discard the reason; SetState takes its direction from
            // the first parameter.
            OP.Subscribe(Module + "." + Name + ".Open", (string s, object[] objects) => { string err; return SetCylinder(true, out err); });
            OP.Subscribe(Module + "." + Name + ".Close", (string s, object[] objects) => { string err; return SetCylinder(false, out err); });
            OP.Subscribe(Module + "." + Name + ".SetState", SetState);

            DEVICE.Register(Module + "." + Name + ".Open", OpenCylinder);
            DEVICE.Register(Module + "." + Name + ".Close", CloseCylinder);

            return true;
        }

        public void Terminate()
        {
            // Clears both outputs, which leaves SetPoint at code 2.
            OFFSetPoint = false;
            ONSetPoint = false;
        }

        /// <summary>
        /// Sets ON to isOpen and OFF to the opposite, so Open gives SetPoint 1 and Close gives 0.
        /// reason joins the two Check messages with a space. The method returns true even if a
        /// write was refused, so a refusal shows only in reason and the log.
        /// </summary>
        public bool SetCylinder(bool isOpen, out string reason)
        {

            reason = "";

            lock (_locker)
            {
                // Armed inside the lock so Monitor sees the new command and the running timer
                // together.
                _timer.Start(5000);

                ONSetPoint = isOpen;

                reason = reason + _error;
                reason = reason + " ";

                OFFSetPoint = !isOpen;

                reason = reason + _error;

                _operation = isOpen ? CylinderState.Open : CylinderState.Close;

            }
            EV.PostInfoLog(Module, (isOpen ? "打开" : "关闭") + " 气缸 " + Name);

            return true;
        }
        public void Monitor()
        {
            try
            {
                lock (_locker)
                {
                    // The command window has expired. Unknown and Error feedback also count as a
                    // mismatch with _operation.
                    if (_timer.IsTimeout())
                    {
                        // Stopping the timer moves later scans to the idle branch below.
                        _timer.Stop();
                        if (State != _operation)
                        {
                            if (_operation == CylinderState.Open)
                            {
                                string reason;
                                // A refused interlock check puts its reason in the alarm.
                                // Otherwise the output was allowed but the feedback did not
                                // follow.
                                if (!_doON.Check(true, out reason))
                                    EV.PostAlarmLog(Module, Name + " 气缸信号无法打开, interlock, " + reason);
                                else
                                    EV.PostAlarmLog(Module, Name + " 气缸信号仍然关闭");
                            }
                            else
                            {
                                string reason;
                                if (!_doON.Check(false, out reason))
                                    EV.PostAlarmLog(Module, Name + " 气缸信号无法关闭, interlock, " + reason);
                                else
                                    EV.PostAlarmLog(Module, Name + " 气缸信号仍然打开");
                            }
                        }
                        // Adopts the current output code so the idle branch starts from the real
                        // outputs.
                        _operation = (CylinderState)SetPoint;
                    }
                    else if (_timer.IsIdle())
                    {
                        // Example: after an Open settles, _operation is Open. If the outputs later
                        // become OFF only, SetPoint is 0 and CLK rises. One alarm is posted and
                        // _operation takes code 0, which stops further alarms.
                        _trigReset.CLK = !(SetPoint == (int)_operation);
                        if (_trigReset.Q)
                        {
                            if (_operation == CylinderState.Open)
                            {
                                string reason;
                                EV.PostAlarmLog(Module, !_doON.Check(true, out reason)
                                    ? "气缸信号 " + Display + " was Close，Reason：" + reason
                                    : "气缸信号 " + Display + " was Close，Reason PLC kept");
                            }
                            else
                            {
                                string reason;
                                EV.PostAlarmLog(Module, !_doON.Check(false, out reason)
                                   ? "气缸信号 " + Display + " was Open，Reason：" + reason
                                   : "气缸信号 " + Display + " was Open，Reason PLC Kept");
                            }

                            _operation = (CylinderState)SetPoint;

                        }
                    }
                }

                // Runs outside the lock on every scan, whether a command is pending or not.
                _trigError.CLK = State == CylinderState.Error;
                if (_trigError.Q)
                {
                    EV.PostAlarmLog(Module, Name + " 气缸状态错误");
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }

        public void Reset()
        {
            _trigReset.RST = true;
            _trigError.RST = true;
        }

        #region 操作
        bool SetState(out string reason, int time, object[] param)
        {
            // Any value other than the string Up closes the device. The first parameter must be a
            // string.
            bool isOpen = (string)param[0] == "Up";
            SetCylinder(isOpen, out reason);
            return true;
        }

        bool? OpenCylinder(out string reason, int time, object[] param)
        {
            return SetCylinder(true, out reason);
        }

        bool? CloseCylinder(out string reason, int time, object[] param)
        {
            return SetCylinder(false, out reason);
        }
        #endregion
    }
}
