/*
 * Builds one process-chamber object from devices found by name in the device registry, and
 * settings read from the system configuration, for the module passed to the constructor. The
 * constructor first binds generic device types, then may rebind the RF generators, match, pump and
 * chiller to vendor-specific classes according to configuration. Callers drive hardware through
 * the pin, slit-door, valve, gas, RF and heater methods, and read state through the properties.
 * Monitor is meant to be called cyclically: it polls the gas sticks, raises one-shot pressure and
 * temperature warnings, and shuts the chiller off on a water-leak signal until Reset re-arms the
 * warnings. Transfer readiness combines slit-door, lift-pin and guide-pin state, with the guide
 * pins chosen by mapping wafer size.
 */
using System;
using System.Linq;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.PMs;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using VirgoCommon;
using VirgoRT.Devices.IODevices;

namespace VirgoRT.Devices
{
    /// <summary>
    /// Chamber device for one module; every hardware member is a device looked up by the module
    /// name, so two instances for different modules share no device objects unless the registry
    /// returns the same ones.
    /// </summary>
    internal class JetPM : PM
    {
        public ModuleName Module { get; }

        # region I/O Devices

        //cylinders
        private readonly IoLid _Lid;        // Lid
        /// <summary>
        /// Panel message device; Home writes 1 to it when bias RF is enabled in configuration and 0
        /// otherwise.
        /// </summary>
        private readonly IoMessage _Messager;
        private readonly IoSensor _ATM_sw;
        private readonly IoSensor _VAC_sw;
        private readonly IoSensor _WLK_sw;
        private readonly IoSensor _CDAPressure;
        private readonly IoSensor _CoolantInletTC;
        private readonly IoSensor _CoolantOutletTC;
        private readonly IoSensor _ArmNotExtend;
        private readonly IoSensor _N2Pressure_sw;
        private readonly IoSensor _RFG_Interlock;

        // 压力控制
        private readonly IoPressureControl _pressureController;

        // 基板加热器
        private readonly IoHeater _SubstrateTC;
        private readonly IoHeater _ForelineTC;

        //Valve
        private readonly IoValve _SoftPumpValve;        // Valve Soft Pumping,Pump
        private readonly IoValve _FastPumpValve;        // Valve Fast Pumping
        private readonly IoValve _ProcessValve;
        private readonly IoValve _PurgeValve;
        private readonly IoValve _FastVentValve;
        private readonly IoValve _Mfc1Valve, _Mfc2Valve, _Mfc3Valve, _Mfc4Valve, _Mfc5Valve;

        private readonly IoCylinder _slitDoor;
        private readonly IoCylinder _LiftPin;
        private readonly IoCylinder _PinSmall;
        private readonly IoCylinder _PinMedium;

        //RF
        private readonly RfPowerBase _Generator;
        private readonly RfPowerBase _GeneratorBias;
        private readonly RfMatchBase _Match;

        //pump
        private readonly PumpBase _MainPump;

        //Chiller
        private readonly ChillerBase _Chiller;

        //Gas Sticks
        private readonly IoGasStick[] _gasLines;

        // Grid Chiller
        private readonly ChillerBase _gridChiller;
        private readonly IoHeater _gridHeater;


        #endregion

        #region Fields
        /// <summary>
        /// Edge triggers that Monitor clocks every cycle, so each warning or chiller shut-off fires
        /// on a transition rather than on every cycle; Reset raises RST on the two warning triggers
        /// only.
        /// </summary>
        readonly R_TRIG _trigBasePressure = new R_TRIG();
        readonly R_TRIG _trigBaseTemperature = new R_TRIG();
        readonly R_TRIG _trigWaterFlowCloseChiller = new R_TRIG();

        /// <summary>
        /// Thresholds read once in the constructor; Monitor warns when the full-range gauge reaches
        /// BasePressure or the chosen temperature reaches BaseTemperature, and changing them in
        /// configuration has no effect until a new instance is built.
        /// </summary>
        private double BasePressure;
        private double BaseTemperature;
        /// <summary>
        /// Cached at construction and published through Initialize; IsError, Home and the
        /// constructor's bias checks read the configuration key again instead of this field.
        /// </summary>
        private bool EnableBiasRF = false;
        private bool _smallGuidePinEnable;
        private bool _mediumGuidePinEnable;
        /// <summary>
        /// Wafer counts from the System section; a zero in _smallWafer or _midWafer makes the
        /// matching guide pin report Down and never be driven.
        /// </summary>
        private int _bigWafer = 0;
        private int _midWafer = 0;
        private int _smallWafer = 0;
        /// <summary>
        /// Number of MfcGas1..MfcGas5 entries enabled in configuration, counted once in the
        /// constructor and not changed later.
        /// </summary>
        private int gasCount = 0;

        /// <summary>
        /// Position remembered by SetGuidePinSmall/SetGuidePinMedium when that guide pin is
        /// disabled, and returned by SmallPosition/MediumPosition in that case, so transfer checks
        /// still see the last requested direction.
        /// </summary>
        private MovementPosition _smallGuidePinDummyPos = MovementPosition.Down;
        private MovementPosition _mediumGuidePinDummyPos = MovementPosition.Down;
        #endregion

        #region Properties
        /// <summary>
        /// Closed only when the two feedbacks agree (ON false and OFF true); a door with both or
        /// neither feedback set reads as not closed.
        /// </summary>
        public bool IsSlitDoorClosed => !_slitDoor.ONFeedback && _slitDoor.OFFFeedback;
        public bool IsArmNotExtend => _ArmNotExtend.Value;
        /// <summary>
        /// Uses only the OFF feedback, so the ON feedback state is ignored here.
        /// </summary>
        public bool IsLidClosed => _Lid.OFFFeedback;
        /// <summary>
        /// Maps the two cylinder feedbacks to a position: ON true and OFF false gives Up, ON false
        /// and OFF true gives Down, and both true or both false (moving or a faulty sensor) gives
        /// Undefined.
        /// </summary>
        public MovementPosition LiftPinPosition
        {
            get
            {
                MovementPosition pos = MovementPosition.Undefined;

                if (_LiftPin.ONFeedback && !_LiftPin.OFFFeedback)
                {
                    pos = MovementPosition.Up;
                }
                else if (!_LiftPin.ONFeedback && _LiftPin.OFFFeedback)
                {
                    pos = MovementPosition.Down;
                }

                return pos;
            }
        }
        /// <summary>
        /// Checks in order: a disabled pin returns the remembered position; a zero _smallWafer
        /// always returns Down; otherwise the feedbacks decide as in LiftPinPosition, with
        /// Undefined when they agree.
        /// </summary>
        public MovementPosition SmallPosition
        {
            get
            {
                if (!_smallGuidePinEnable)
                    return _smallGuidePinDummyPos;

                if (_smallWafer == 0)
                    return MovementPosition.Down;

                MovementPosition pos = MovementPosition.Undefined;

                if (_PinSmall.ONFeedback && !_PinSmall.OFFFeedback)
                {
                    pos = MovementPosition.Up;
                }
                else if (_PinSmall.OFFFeedback && !_PinSmall.ONFeedback)
                {
                    pos = MovementPosition.Down;
                }

                return pos;
            }
        }
        /// <summary>
        /// Same decision order as SmallPosition, using the medium pin, its enable flag and
        /// _midWafer.
        /// </summary>
        public MovementPosition MediumPosition
        {
            get
            {
                if (!_mediumGuidePinEnable)
                    return _mediumGuidePinDummyPos;

                if (_midWafer == 0)
                    return MovementPosition.Down;

                MovementPosition pos = MovementPosition.Undefined;

                if (_PinMedium.ONFeedback && !_PinMedium.OFFFeedback)
                {
                    pos = MovementPosition.Up;
                }
                else if (_PinMedium.OFFFeedback && !_PinMedium.ONFeedback)
                {
                    pos = MovementPosition.Down;
                }

                return pos;
            }
        }

        /// <summary>
        /// Reads the bias-RF enable key on every call, so the bias generator's error counts only
        /// while that key is true; the match, chiller and valves never contribute.
        /// </summary>
        public override bool IsError
        {
            get
            {
                if (SC.GetValue<bool>($"{Module}.BiasRf.EnableBiasRF"))
                {
                    return (_MainPump.IsError || _Generator.IsError || _GeneratorBias.IsError);
                }
                else
                {
                    return _MainPump.IsError || _Generator.IsError;
                }
            }
        }

        public override bool IsIdle { get; }

        /// <summary>
        /// Passes straight through to the pressure controller; CheckPressureStability only ever
        /// sets it to true, so callers must clear it through this setter.
        /// </summary>
        public bool IsPressureToleranceEnabled
        {
            get => _pressureController.EnableTolerance;
            set => _pressureController.EnableTolerance = value;
        }
        /// <summary>
        /// ChamberPressure reads the process gauge and ChamberPressurePressure the pressure gauge;
        /// CheckVacuum uses the first, while CheckAtm and Monitor use the second.
        /// </summary>
        public override double ChamberPressure => _pressureController.ProcessGauge.Value;
        public override double ChamberPressurePressure => _pressureController.PressureGauge.Value;
        public double ForelinePressure => _pressureController.ForelineGauge.Value;
        public PressureCtrlMode PressureMode => _pressureController.ThrottleValve.PressureMode;
        public double TargetPressure => _pressureController.TargetPressure;
        public bool IsATM => _ATM_sw.Value;
        public bool IsVAC => _VAC_sw.Value;
        public bool IsWLK => _WLK_sw.Value;
        public bool IsRFGInterlockOn => _RFG_Interlock.Value; //Virgo 腔体Rf Gen Interlock感应器,ON-OK
        public float SubstrateTempSP => _SubstrateTC.ControlTcSetPoint;
        public float SubstrateTempFB => _SubstrateTC.ControlTcFeedback;        //Virgo
        public float CoolantInletTempFB => _SubstrateTC.CoolantInletTcFeedback;
        public float CoolantOutletTempFB => _SubstrateTC.CoolantOutletTcFeedback;
        public bool IsPumpRunning => _MainPump.IsRunning;
        public bool IsFastPumpOpened => _FastPumpValve.Status;
        public bool IsSoftPumpOpened => _SoftPumpValve.Status;
        public bool IsMfc1ValveOpened => _Mfc1Valve.Status;
        public bool IsMfc2ValveOpened => _Mfc2Valve.Status;
        public bool IsMfc3ValveOpened => _Mfc3Valve.Status;
        public bool IsMfc4ValveOpened => _Mfc4Valve.Status;
        public bool IsMfc5ValveOpened => _Mfc5Valve.Status;

        /// <summary>
        /// Also true when the pump is simply stopped without an error, so it cannot distinguish a
        /// fault from an off pump.
        /// </summary>
        public bool HasPumpError => _MainPump.IsError || !_MainPump.IsRunning;

        public bool IsCDA_OK => _CDAPressure.Value;
        public bool IsCoolantInletTC_OK => _CoolantInletTC.Value;
        public bool IsCoolantOutletTC_OK => _CoolantOutletTC.Value;

        //Throttle valve
        public float TVPosition => _pressureController.ThrottleValve.PositionFeedback;
         #region RF

        public float ForwardPower => _Generator.ForwardPower;
        public bool IsGeneratorON => _Generator.IsPowerOn;
        public float GeneratorSetpoint => _Generator.PowerSetPoint;
        public float ForwardPowerBias => _GeneratorBias.ForwardPower;
        public bool IsGeneratorONBias => _GeneratorBias.IsPowerOn;
        public float GeneratorSetpointBias => _GeneratorBias.PowerSetPoint;
        public float CTune => _GeneratorBias.CTune;
        public float CLoad => _GeneratorBias.CLoad;
        public int VPP => _GeneratorBias.VPP;
        #endregion

        #region Gas
        /// <summary>
        /// Sums the flow setpoints of all five gas sticks whether or not they are enabled; for
        /// setpoints 10, 20, 0, 0 and 5 the result is 35.
        /// </summary>
        public double TotalGasSetpoint
        {
            get
            {
                double val = 0;
                foreach (var gl in _gasLines)
                {
                    val += gl.FlowSP;
                }
                return val;
            }
        }

        /// <summary>
        /// True as soon as any one of the five gas sticks reports out of range.
        /// </summary>
        public bool HasGasOutOfRange
        {
            get => _gasLines.Any(gl => gl.IsOutOfRange);
        }

        #endregion

        #endregion

        /// <summary>
        /// Reads configuration first, then binds devices, and finally registers the module with the
        /// wafer manager; the conditional rebinding blocks run after the generic lookups, so
        /// whichever matching block runs last decides the final device object.
        /// </summary>
        public JetPM(ModuleName mod)
            : base(mod.ToString())
        {
            Module = mod;

            // Guide-pin enables and wafer counts are global System keys, while the pressure and
            // temperature thresholds are per module.
            _smallGuidePinEnable = SC.GetValue<bool>("System.SmallGuidePinEnable");
            _mediumGuidePinEnable = SC.GetValue<bool>("System.MediumGuidePinEnable");
            BasePressure = SC.GetValue<double>($"{mod}.ChamberBasePressureThreshold");
            BaseTemperature = SC.GetValue<double>($"{mod}.ChamberBaseTemperatureThreshold");
            _smallWafer = SC.GetValue<int>("System.SmallWafer");
            _midWafer = SC.GetValue<int>("System.MidWafer");
            _bigWafer = SC.GetValue<int>("System.BigWafer");
            EnableBiasRF = SC.GetValue<bool>($"{Module}.BiasRf.EnableBiasRF");

            // Counts MfcGas1 through MfcGas5; with, for example, keys 1, 2 and 4 enabled gasCount
            // ends at 3.
            for (int i = 1; i <= 5; i++)
            {
                if (SC.GetValue<bool>($"{Module}.MfcGas{i}.Enable"))
                    gasCount++;
            }


            // Always five sticks, named GasStick1..GasStick5 while stored at array indices 0..4,
            // which is why FlowGas takes a zero-based number.
            _gasLines = new IoGasStick[5];
            for (int i = 0; i < 5; i++)
            {
                _gasLines[i] = DEVICE.GetDevice<IoGasStick>($"{Module}.GasStick{i + 1}");
            }

            _Lid = DEVICE.GetDevice<IoLid>($"{Module}.{VirgoDevice.D_Lid}");
            _Messager = DEVICE.GetDevice<IoMessage>($"{Module}.Messager");

            _ATM_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorATMSwitch");
            _N2Pressure_sw = DEVICE.GetDevice<IoSensor>($"{Module}.N2PressureOk");
            _VAC_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorVacSwitch");
            _WLK_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorWaterLeakOk");
            _CDAPressure = DEVICE.GetDevice<IoSensor>($"{Module}.SensorCDAPressureOk");
            _CoolantInletTC = DEVICE.GetDevice<IoSensor>($"{Module}.SensorCoolantInletTCOK");
            _CoolantOutletTC = DEVICE.GetDevice<IoSensor>($"{Module}.SensorCoolantOutletTCOK");
            _ArmNotExtend = DEVICE.GetDevice<IoSensor>($"{Module}.SensorArmNotExtend");
            _RFG_Interlock = DEVICE.GetDevice<IoSensor>($"{Module}.GeneratorInterlock");

            _pressureController = DEVICE.GetDevice<IoPressureControl>($"{Module}.{VirgoDevice.D_PressureCTRL}");
            _SubstrateTC = DEVICE.GetDevice<IoHeater>($"{Module}.HeaterChamber");
            _ForelineTC = DEVICE.GetDevice<IoHeater>($"{Module}.ForelineHeater");

            _SoftPumpValve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_SoftPumping}");
            _FastPumpValve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_FastPumping}");
            _ProcessValve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_Process}");
            _FastVentValve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_FastVent}");
            _PurgeValve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_Purge}");
            _Mfc1Valve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_MFC1}");
            _Mfc2Valve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_MFC2}");
            _Mfc3Valve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_MFC3}");
            _Mfc4Valve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_MFC4}");
            _Mfc5Valve = DEVICE.GetDevice<IoValve>($"{Module}.{VirgoDevice.Valve_MFC5}");

            _slitDoor = DEVICE.GetDevice<IoCylinder>($"{Module}.{VirgoDevice.D_SlitDoor}");
            _LiftPin = DEVICE.GetDevice<IoCylinder>($"{Module}.{VirgoDevice.D_LiftPin}");
            _PinSmall = DEVICE.GetDevice<IoCylinder>($"{Module}.{VirgoDevice.D_PinSmall}");
            _PinMedium = DEVICE.GetDevice<IoCylinder>($"{Module}.{VirgoDevice.D_PinMedium}");

            // Generic RF lookups; the blocks below may replace these references with vendor
            // classes found under the same device names.
            _Generator = DEVICE.GetDevice<IoRf>($"{Module}.{VirgoDevice.D_RFPower}");
            _GeneratorBias = DEVICE.GetDevice<IoRf>($"{Module}.{VirgoDevice.D_RFPowerBias}");

            _MainPump = DEVICE.GetDevice<PumpBase>($"{Module}.{VirgoDevice.D_MainPump}");
            _Chiller = DEVICE.GetDevice<ChillerBase>($"{Module}.{VirgoDevice.D_Chiller}");
            _gridChiller = DEVICE.GetDevice<ChillerBase>($"{Module}.GridChiller");
            _gridHeater = DEVICE.GetDevice<IoHeater>($"{Module}.GridHeater");
            // The grid chiller object must also be an IoHeaterController, since this cast assigns
            // it as the grid heater's controller and fails otherwise.
            _gridHeater.Controller = (IoHeaterController)_gridChiller;

            // Rebinds the main generator only when both the Rf communication type and MFG settings
            // equal 1; any other pair keeps the IoRf lookup.
            if (SC.GetValue<int>($"{Module}.Rf.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.Rf.MFG") == 1)
            {
                _Generator = DEVICE.GetDevice<AdTecGenerator>($"{Module}.{VirgoDevice.D_RFPower}");
            }

            // A pump selected here can still be replaced by the DryPump CommunicationType block
            // further down, which runs later.
            if (SC.GetValue<int>($"{Module}.DryPump.MFG") == (int)PumpModels.MFG.KASHIYAMA)
            {
                _MainPump = DEVICE.GetDevice<KashiyamaPump>($"{Module}.{VirgoDevice.D_MainPump}");
            }

            // Both bias blocks require the bias enable key; type 2 with MFG 2 selects the CometRF
            // class and type 1 with MFG 1 the AdTecGenerator class, and mixed pairs keep the IoRf
            // lookup.
            if (SC.GetValue<bool>($"{Module}.BiasRf.EnableBiasRF") && SC.GetValue<int>($"{Module}.BiasRf.CommunicationType") == 2 && SC.GetValue<int>($"{Module}.BiasRf.MFG") == 2)
            {
                //  射频电源选用 comet
                _GeneratorBias = DEVICE.GetDevice<CometRF>($"{Module}.{VirgoDevice.D_RFPowerBias}");
            }

            if (SC.GetValue<bool>($"{Module}.BiasRf.EnableBiasRF") && SC.GetValue<int>($"{Module}.BiasRf.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.BiasRf.MFG") == 1)
            {
                //  射频电源选用 AdTec
                _GeneratorBias = DEVICE.GetDevice<AdTecGenerator>($"{Module}.{VirgoDevice.D_RFPowerBias}");
            }

            //  匹配模组启用条件
            if (SC.GetValue<int>($"{Module}.match.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.match.MFG") == 1)
            {
                // _Match stays null unless both match settings equal 1, in which case
                // SetMatchPosition returns false without acting.
                _Match = DEVICE.GetDevice<AdTecMatch>($"{Module}.{VirgoDevice.D_RFMatch}");
            }

            // With communication type 1, MFG 1 selects SkyPump and MFG 2 EdwardsPump; other MFG
            // values keep the earlier binding.
            if (SC.GetValue<int>($"{Module}.DryPump.CommunicationType") == 1)
            {
                if (SC.GetValue<int>($"{Module}.DryPump.MFG") == 1)
                {
                    _MainPump = DEVICE.GetDevice<SkyPump>($"{Module}.{VirgoDevice.D_MainPump}");
                }
                else if (SC.GetValue<int>($"{Module}.DryPump.MFG") == 2) //使用IO的爱德华干泵
                {
                    _MainPump = DEVICE.GetDevice<EdwardsPump>($"{Module}.{VirgoDevice.D_MainPump}");
                }
            }

            // Without this block _Chiller keeps the generic ChillerBase lookup from above, which
            // may be null if no device is registered under that name.
            if (SC.GetValue<bool>($"{Module}.Chiller.EnableChiller") && SC.GetValue<int>($"{Module}.Chiller.CommunicationType") == 1 && SC.GetValue<int>($"{Module}.Chiller.MFG") == 1)
            {
                _Chiller = DEVICE.GetDevice<SMCChiller>($"{Module}.{VirgoDevice.D_Chiller}");
            }
            // Debug.Assert checks run only in debug builds, so a release build continues with a
            // null generator or pump and fails later at first use.
            System.Diagnostics.Debug.Assert(_Generator != null);
            System.Diagnostics.Debug.Assert(_MainPump != null);

            if (SC.GetValue<bool>($"{Module}.BiasRf.EnableBiasRF"))
            {
                System.Diagnostics.Debug.Assert(_GeneratorBias != null);
            }

            // Registers this module as a wafer location with one slot; the rest of the class
            // addresses that slot as index 0.
            Singleton<WaferManager>.Instance.SubscribeLocation(Module, 1);
        }

        /// <summary>
        /// Each subscription stores a lambda, so the published values are computed on each read
        /// rather than copied now; WaferSize reads slot 0 through the wafer manager.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();

            DATA.Subscribe($"{Name}.IoTemperatureCtrl.TemperatureControl.SubstrateTemperature", () => SubstrateTempFB);
            DATA.Subscribe($"{Module}.WaferSize", () => Singleton<WaferManager>.Instance.GetWafer(Module, 0).Size.ToString());
            DATA.Subscribe($"{Module}.EnableBiasRF", () => EnableBiasRF);

            return true;
        }

        /// <summary>
        /// Lowers the lift pin first, lowers the guide pins only when slot 0 is empty so a seated
        /// wafer stays held, then commands the slit door closed and writes the bias-RF flag to the
        /// message device.
        /// </summary>
        public override void Home()
        {
            // The reason string is overwritten by the slit-door call below and is never returned
            // to the caller.
            SetLiftPin(MovementPosition.Down, out string reason);
            if (Singleton<WaferManager>.Instance.CheckNoWafer(Module, 0))
            {
                SetGuidePinSmall(MovementPosition.Down);
                SetGuidePinMedium(MovementPosition.Down);
            }
            // Both branches send the same close command, so the door is commanded closed whatever
            // its current feedback; SetSlitDoor still refuses if the arm sensor reports the arm
            // extended.
            if (IsSlitDoorClosed)//关闭状态
            {
                SetSlitDoor(false, out reason);
            }
            else if (!IsSlitDoorClosed)//未完成关闭  IsSlitDoorClosed
            {
                SetSlitDoor(false, out reason);
            }

            if (SC.GetValue<bool>($"{Module}.BiasRf.EnableBiasRF"))
            {
                _Messager.SetMessager(1);
            }
            else
            {
                _Messager.SetMessager(0);
            }
        }

        /// <summary>
        /// Closing is refused with an alarm log when the arm-not-extended sensor is false, leaving
        /// reason empty and the door untouched; opening is never gated here.
        /// </summary>
        public void SetSlitDoor(bool open, out string reason)
        {
            reason = string.Empty;
            if (!open && !IsArmNotExtend)
            {
                Torrozo.Core.RT.Event.EV.PostAlarmLog(this.Module.ToString(), "Arm Not Extend 信号不满足");
                return;
            }
            _slitDoor.SetCylinder(open,out reason);
        }

        public void LockLid(bool isLock, out string reason)
        {
            _Lid.SetLock(isLock, out reason);
        }

        //water leak
        public override bool CheckWaterLeak()
        {
            return _WLK_sw.Value;
        }

        public override bool CheckCDAOK()
        {
            return _CDAPressure.Value;
        }
        public override bool CheckCoolantInletTCOK()
        {
            return _CoolantInletTC.Value;
        }
        public override bool CheckCoolantOutletTCOK()
        {
            return _CoolantOutletTC.Value;
        }
        /// <summary>
        /// Returns the arm-not-extended sensor value, the same signal SetSlitDoor checks before
        /// closing.
        /// </summary>
        public override bool CheckArmExtendOK() { return _ArmNotExtend.Value; }
        public override bool CheckAtm()
        {
            // Atmosphere needs both the switch and a reading above 700000 mTorr on the full-range
            // chamber gauge (the process gauge reads at most 10000), so either one alone is not enough.
            return (_ATM_sw.Value && ChamberPressurePressure > 700000);
        }
        /// <summary>
        /// Needs both the vacuum switch and a process-gauge reading under 100, so a switch that is
        /// on while the gauge reads 150 is not vacuum.
        /// </summary>
        public override bool CheckVacuum()
        {
            return _VAC_sw.Value && ChamberPressure < 100;
        }
        /// <summary>
        /// These four checks use the cylinder's State value, while the position properties above
        /// derive position from the raw feedbacks; the two can disagree during motion.
        /// </summary>
        public bool CheckSlitDoorOpen()
        {
            return _slitDoor.State == CylinderState.Extend;
        }
        public bool CheckSlitDoorClose()
        {
            return _slitDoor.State == CylinderState.Retract;
        }
        public bool CheckLiftUp()
        {
            return _LiftPin.State == CylinderState.Extend;
        }
        public bool CheckLiftDown()
        {
            return _LiftPin.State == CylinderState.Retract;
        }
        /// <summary>
        /// Uses a null-conditional call, so with no pump bound this does nothing and reports
        /// nothing.
        /// </summary>
        public void StartPump(bool on)
        {
            _MainPump?.SetPumpOnOff(on);
        }
        /// <summary>
        /// Maps each ValveType to one valve and discards the reason returned by TurnValve; any
        /// ValveType not listed throws ArgumentOutOfRangeException.
        /// </summary>
        public void SetValveOnOff(ValveType vlvType, bool on)
        {
            switch (vlvType)
            {
                case ValveType.PROCESS:
                    _ProcessValve.TurnValve(on, out _);
                    break;
                case ValveType.FAST_PUMP:
                    _FastPumpValve.TurnValve(on, out _);
                    break;
                case ValveType.SOFT_PUMP:
                    _SoftPumpValve.TurnValve(on, out _);
                    break;
                case ValveType.FAST_VENT:
                    _FastVentValve.TurnValve(on, out _);
                    break;
                case ValveType.PURGE:
                    _PurgeValve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc1:
                    _Mfc1Valve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc2:
                    _Mfc2Valve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc3:
                    _Mfc3Valve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc4:
                    _Mfc4Valve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc5:
                    _Mfc5Valve.TurnValve(on, out _);
                    break;
                default:
                    throw new ArgumentOutOfRangeException($"Argument error {vlvType}-{on}");
            }
        }
        /// <summary>
        /// Only switches the controller's tolerance checking on; the checking itself is done by the
        /// pressure controller.
        /// </summary>
        public void CheckPressureStability()
        {
            IsPressureToleranceEnabled = true;
        }
        /// <summary>
        /// Polls every gas stick, clocks the pressure trigger with full-range gauge &gt;=
        /// BasePressure, then the temperature trigger, and posts a warning on a trigger's Q; with
        /// BasePressure 5000, readings of 4000 then 6000 give one warning on the rise.
        /// </summary>
        public override void Monitor()
        {
            foreach (var gl in _gasLines)
            {
                gl.Monitor();
            }

            // no need to const polling, we assume the status does not change once it appears. if so, reset it, for example, in home flow
            _trigBasePressure.CLK = ChamberPressurePressure >= BasePressure;

            // With the chiller enabled the coolant outlet temperature is compared; otherwise the
            // substrate temperature is, both against the same BaseTemperature.
            if (SC.GetValue<bool>($"{Module}.Chiller.EnableChiller"))
            {
                _trigBaseTemperature.CLK = CoolantOutletTempFB >= BaseTemperature;
            }
            else
                _trigBaseTemperature.CLK = SubstrateTempFB >= BaseTemperature;

            if (_trigBasePressure.Q)
                EV.PostMessage(Module.ToString(), EventEnum.DefaultWarning, "PM pressure out of tolerance");

            if (_trigBaseTemperature.Q)
                EV.PostMessage(Module.ToString(), EventEnum.DefaultWarning, "PM temperature out of tolerance");

            // Fires only when the chiller is enabled in configuration, the leak sensor reads false
            // and a bound chiller is running; the null check comes before IsRunning so
            // short-circuit evaluation avoids dereferencing a missing chiller.
            _trigWaterFlowCloseChiller.CLK = SC.GetValue<bool>($"{Module}.Chiller.EnableChiller") && !CheckWaterLeak() && _Chiller != null && _Chiller.IsRunning;
            if (_trigWaterFlowCloseChiller.Q)
            {
                LOG.Info("Turn off chiller by water leak");
                _Chiller.SetChillerOnOff(false);
            }
        }

        /// <summary>
        /// Turns off the pump, vent, purge, process and all five MFC valves, then stops every gas
        /// stick; each reason is discarded.
        /// </summary>
        public void CloseValves()
        {
            _SoftPumpValve.TurnValve(false, out _);
            _FastPumpValve.TurnValve(false, out _);
            _ProcessValve.TurnValve(false, out _);
            _PurgeValve.TurnValve(false, out _);
            _FastVentValve.TurnValve(false, out _);
            _PurgeValve.TurnValve(false, out _);
            _Mfc1Valve.TurnValve(false, out _);
            _Mfc2Valve.TurnValve(false, out _);
            _Mfc3Valve.TurnValve(false, out _);
            _Mfc4Valve.TurnValve(false, out _);
            _Mfc5Valve.TurnValve(false, out _);

            foreach (var gl in _gasLines)
            {
                gl.Stop();
            }
        }

        /// <summary>
        /// gasNum is zero-based: 0 drives GasStick1, and 5 or more returns false without flowing
        /// anything.
        /// </summary>
        public bool FlowGas(int gasNum, double val)
        {
            if (_gasLines.Length <= gasNum)
                return false;

            _gasLines[gasNum].Flow(val);
            return true;
        }

        public void StopAllGases()
        {
            foreach (var gs in _gasLines)
            {
                gs.Stop();
            }
        }

        /// <summary>
        /// Down retracts and Up extends the cylinder and return its result; limit and rotation
        /// positions throw, and any other value such as Undefined returns true without moving.
        /// </summary>
        public bool SetLiftPin(MovementPosition direction, out string reason)
        {
            reason = string.Empty;
            switch (direction)
            {
                case MovementPosition.Down:
                    return _LiftPin.SetCylinder(false, out reason);
                case MovementPosition.Up:
                    return _LiftPin.SetCylinder(true, out reason);
                case MovementPosition.DownLimit:
                case MovementPosition.UpLimit:
                case MovementPosition.Rotation:
                    throw new ArgumentException("Movement argument error");
                default:
                    return true;
            }
        }

        /// <summary>
        /// Converts the wafer size to a pin size first; Large or unknown sizes move no pin here.
        /// </summary>
        public void SetGuidePin(WaferSize ws, MovementPosition direction)
        {
            ws = PinSize(ws);
            if (ws == WaferSize.Small)
                SetGuidePinSmall(direction);
            else if (ws == WaferSize.Medium)
                SetGuidePinMedium(direction);
        }

        /// <summary>
        /// PinSize is applied first, so an unknown size matches no branch and leaves both pins
        /// where they are.
        /// </summary>
        public void PrepareGuidePinForPlace(WaferSize ws)
        {
            ws = PinSize(ws);
            if (ws == WaferSize.Small)
            {
                SetGuidePinSmall(MovementPosition.Up);   // hold the 4" substrate
                SetGuidePinMedium(MovementPosition.Down);  // release the 6"
            }
            else if (ws == WaferSize.Medium)
            {
                SetGuidePinSmall(MovementPosition.Down);  // release the 4"
                SetGuidePinMedium(MovementPosition.Up);   // hold the 6" substrate
            }
            else if (ws == WaferSize.Large)
            {
                SetGuidePinSmall(MovementPosition.Down);  // release the 4"
                SetGuidePinMedium(MovementPosition.Down);   // release the 6"
            }
        }

        /// <summary>
        /// Compares the position properties, so a disabled pin is judged by its remembered
        /// position; with _smallWafer equal to 0 SmallPosition is always Down, so the Small case
        /// returns false.
        /// </summary>
        public bool CheckGuidePinIsReadyForTransfer(WaferSize ws)
        {
            ws = PinSize(ws);
            if (ws == WaferSize.Small)
            {
                return SmallPosition == MovementPosition.Up && MediumPosition == MovementPosition.Down;
            }
            else if (ws == WaferSize.Medium)
            {
                return SmallPosition == MovementPosition.Down && MediumPosition == MovementPosition.Up;
            }
            else if (ws == WaferSize.Large)
            {
                return SmallPosition == MovementPosition.Down && MediumPosition == MovementPosition.Down;
            }
            else
                return false;
        }

        /// <summary>
        /// Wafers carry their WS size; the guide pins know Small/Medium/Large. The System small and
        /// mid wafer sizes (as DeviceManager maps them) take the small and medium pins, any other
        /// size needs both pins down.
        /// </summary>
        private WaferSize PinSize(WaferSize ws)
        {
            var dm = Singleton<VirgoRT.Instances.DeviceManager>.Instance;
            // Sizes already given as Small, Medium or either unknown value are returned unchanged;
            // any other size is matched against the DeviceManager's small-pin and medium-pin
            // sizes, defaulting to Large.
            if (ws == WaferSize.Small || ws == WaferSize.Medium || ws == WaferSize.UNKNOWN || ws == WaferSize.WSUnknown) return ws;
            return ws == dm.SmallPinWaferSize ? WaferSize.Small : ws == dm.MediumPinWaferSize ? WaferSize.Medium : WaferSize.Large;
        }

        /// <summary>
        /// When the pin is enabled it logs, then drives the cylinder only if _smallWafer is
        /// nonzero, and throws for directions other than Up and Down; when disabled it stores any
        /// direction, including Undefined, without validation.
        /// </summary>
        private void SetGuidePinSmall(MovementPosition direction)
        {
            if (_smallGuidePinEnable)
            {
                EV.PostInfoLog(Module.ToString(), $"set small pin {direction}, smallWafer={_smallWafer}");
                switch (direction)
                {
                    case MovementPosition.Down:
                        // With a zero wafer count the command is skipped silently, after the info
                        // log has already been posted.
                        if (_smallWafer != 0)
                            _PinSmall?.SetCylinder(false, out _);
                        break;
                    case MovementPosition.Up:
                        if (_smallWafer != 0)
                            _PinSmall?.SetCylinder(true, out _);
                        break;
                    default:
                        throw new ArgumentException("Movement argument error");
                }
            }
            else
            {
                _smallGuidePinDummyPos = direction;
            }
        }

        /// <summary>
        /// Same rules as SetGuidePinSmall, applied to the medium pin, its enable flag and
        /// _midWafer.
        /// </summary>
        private void SetGuidePinMedium(MovementPosition direction)
        {
            if (_mediumGuidePinEnable)
            {
                EV.PostInfoLog(Module.ToString(), $"set medium pin {direction}, midWafer={_midWafer}");
                switch (direction)
                {
                    case MovementPosition.Down:
                        if (_midWafer != 0)
                            _PinMedium?.SetCylinder(false, out _);
                        break;
                    case MovementPosition.Up:
                        if (_midWafer != 0)
                            _PinMedium?.SetCylinder(true, out _);
                        break;
                    default:
                        throw new ArgumentException("Movement argument error");
                }
            }
            else
            {
                _mediumGuidePinDummyPos = direction;
            }
        }

        /// <summary>
        /// Null-conditional, so nothing happens when no main generator is bound.
        /// </summary>
        public void SetGeneratorCommunicationMode(int mode)
        {
            _Generator?.SetCommunicationMode(mode);
        }

        /// <summary>
        /// Returns false when no generator is bound or when switching on while the RF interlock
        /// sensor is false; switching off is never blocked by the interlock, and the error text is
        /// discarded.
        /// </summary>
        public bool GeneratorPowerOn(bool on)
        {
            if (_Generator == null) return false;

            //射频省出IO防呆 InterLock信号
            if (on && !IsRFGInterlockOn)
            {
                Torrozo.Core.RT.Event.EV.PostAlarmLog(this.Module.ToString(), "射频电源 Interlock条件不满足");
                return false;
            }

            return _Generator.SetPowerOnOff(on, out string err);
        }

        /// <summary>
        /// Magnitudes at or below 0.01 send nothing but still return true; other values are cast to
        /// ushort, which drops the fraction, so 150.7 is sent as 150.
        /// </summary>
        public bool GeneratorSetpower(float val)
        {
            if (_Generator == null) return false;
            if (Math.Abs(val) > 0.01) _Generator.SetPower((ushort)val);
            return true;
        }

        /// <summary>
        /// Same interlock rule as GeneratorPowerOn, applied to the bias generator with its own
        /// alarm text.
        /// </summary>
        public bool GeneratorBiasPowerOn(bool on)
        {
            if (_GeneratorBias == null) return false;

            //射频省出IO防呆 InterLock信号
            if (on && !IsRFGInterlockOn)
            {
                Torrozo.Core.RT.Event.EV.PostAlarmLog(this.Module.ToString(), "Bias射频电源 Interlock条件不满足");
                return false;
            }

            return _GeneratorBias.SetPowerOnOff(on, out string err);
        }

        /// <summary>
        /// Same threshold and truncation as GeneratorSetpower, applied to the bias generator.
        /// </summary>
        public bool GeneratorBiasSetpower(float val)
        {
            if (_GeneratorBias == null) return false;
            if (Math.Abs(val) > 0.01) _GeneratorBias.SetPower((ushort)val);
            return true;
        }

        /// <summary>
        /// Returns true whenever a bias generator is bound, whatever the device reports; the reason
        /// is discarded.
        /// </summary>
        public bool GeneratorBiasSetMatchMode(bool val)
        {
            if (_GeneratorBias == null) return false;
            var reason = string.Empty;
            _GeneratorBias.SetMatchingAutoMode(val, out reason);
            return true;
        }

        /// <summary>
        /// Drives the separate match device, which exists only for one configuration; true means
        /// the command was sent, not that it succeeded.
        /// </summary>
        public bool SetMatchPosition(float c1, float c2)
        {
            if (_Match == null) return false;
            var reason = string.Empty;
            _Match.SetMatchPosition(c1, c2, out reason);
            return true;
        }

        /// <summary>
        /// Sends the positions to the bias generator object rather than to _Match, with the same
        /// return rule.
        /// </summary>
        public bool SetBiasMatchPosition(float c1, float c2)
        {
            if (_GeneratorBias == null) return false;
            var reason = string.Empty;
            _GeneratorBias.SetMatchPosition(c1, c2, out reason);
            return true;
        }

        /// <summary>
        /// Assumes a pressure controller was found; there is no null check here.
        /// </summary>
        public void FullOpenTV()
        {
            _pressureController.FullOpenThrottleValve();
        }

        /// <summary>
        /// Sets the ramp target before switching the heater on; both calls are skipped if no heater
        /// is bound.
        /// </summary>
        public void HeatSubstrate(double val)
        {
            _SubstrateTC?.RampTemp((float)val);
            _SubstrateTC?.TurnOnOff(true);
        }

        /// <summary>
        /// Writes temperature and offset, converted to float, before starting the chiller; nothing
        /// happens if no chiller is bound.
        /// </summary>
        public void HeatChiller(double value, double offset)
        {
            _Chiller?.SetChillerTemp((float)value, (float)offset);
            _Chiller?.SetChillerOnOff(true);
        }

        /// <summary>
        /// Healthy means bound, running and not in error; a stopped chiller returns false.
        /// </summary>
        public bool CheckChillerStatus()
        {
            return _Chiller != null && _Chiller.IsRunning && !_Chiller.IsError;
        }

        /// <summary>
        /// Only sets the ramp target; unlike HeatSubstrate it does not switch the heater on.
        /// </summary>
        public void HeatForeline(double val)
        {
            _ForelineTC?.RampTemp((float)val);
        }

        /// <summary>
        /// Pick requires the slit door and lift pin both extended, place requires the door extended
        /// and the pin retracted; guide pins and atmosphere are not considered, and every other
        /// transfer type returns false.
        /// </summary>
        public override bool CheckEnableTransfer(EnumTransferType type)
        {
            if (type == EnumTransferType.ARM_PICK_WAFER)//AW 取wf
            {
                return _slitDoor.State == CylinderState.Extend && _LiftPin.State == CylinderState.Extend;
            }
            else if (type == EnumTransferType.ARM_PLACE_WAFER)
            {
                return _slitDoor.State == CylinderState.Extend && _LiftPin.State == CylinderState.Retract;
            }
            else
                return false;
        }

        /// <summary>
        /// Unlike the override, the slit door also counts as ready while the ATM switch is on, and
        /// the guide pins must match the wafer size.
        /// </summary>
        public bool CheckEnableTransfer(EnumTransferType type, WaferSize waferSize)
        {
            var isGuidePinReady = CheckGuidePinIsReadyForTransfer(waferSize);
            var isSlitDoorReady = CheckSlitDoorOpen() || IsATM;
            if (type == EnumTransferType.ARM_PICK_WAFER)//AW 取wf
            {
                // The non-short-circuit & evaluates all three operands, so the guide-pin check
                // runs again even when the lift pin is already wrong.
                return _LiftPin.State == CylinderState.Extend & isSlitDoorReady & CheckGuidePinIsReadyForTransfer(waferSize);
            }
            else if (type == EnumTransferType.ARM_PLACE_WAFER)
            {
                return _LiftPin.State == CylinderState.Retract & isSlitDoorReady & CheckGuidePinIsReadyForTransfer(waferSize);
            }
            else
                return false;
        }

        /// <summary>
        /// Raises the lift pin for an arm pick and lowers it for an arm place, ignoring the result;
        /// LPA and other types do nothing.
        /// </summary>
        public override void TransferHandoff(EnumTransferType type)
        {
            switch (type)
            {
                case EnumTransferType.ARM_PICK_WAFER:
                    SetLiftPin(MovementPosition.Up, out _);
                    break;
                case EnumTransferType.ARM_PLACE_WAFER:
                    SetLiftPin(MovementPosition.Down, out _);
                    break;
                case EnumTransferType.LPA_PICK:
                    break;
                case EnumTransferType.LPA_PLACE:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Re-arms only the pressure and temperature warning triggers; the water-leak chiller
        /// trigger is left as it is.
        /// </summary>
        public override void Reset()
        {
            _trigBasePressure.RST = true;
            _trigBaseTemperature.RST = true;
        }
    }
}
