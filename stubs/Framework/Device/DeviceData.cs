// Stand-in for the missing framework: device data records published through DATA, the device
// operation names, and the device enums (namespace Torrozo.Core.Common.DeviceData), plus the signal
// tower light status (MECF.Framework.Common.CommonData).
// Operation names equal the recipe keys, so "Rf.SetPower", "BiasRf.SetMatchProcessMode",
// "match.SetMatchPositionC1", ... reach the device operations.
using System;
using System.Runtime.Serialization;

namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>
    /// Declares the DataContract records that devices publish through DATA, one DataMember property
    /// per reading or set point, for RF generators, matches, pumps, chillers, cylinders, heaters,
    /// boost pumps, MFCs, pressure meters and the signal tower. The operation classes hold the
    /// operation name strings, and several constants share one string: ON_OFF and POWER_ON_OFF are
    /// both "SetPowerOnOff", and SET_MATCH_PRESET_MODE equals SetMatchMode. The enums fix the
    /// numeric values of the tune, control and work modes, and Regulation is an alias of
    /// PressureCtrl, so both are 1. TowerLightStatus, in the second namespace, is the state a tower
    /// light is asked to show.
    /// </summary>
    [DataContract]
    public class AITRfData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public double ScalePower { get; set; }
        [DataMember] public double ForwardPower { get; set; }
        [DataMember] public double ReflectPower { get; set; }
        [DataMember] public bool IsRfOn { get; set; }
        [DataMember] public double PowerSetPoint { get; set; }
        [DataMember] public string PowerOnElapsedTime { get; set; }
        [DataMember] public bool IsInterlockOk { get; set; }
        [DataMember] public int WorkMode { get; set; }
        [DataMember] public bool IsMatchOn { get; set; }
        [DataMember] public double MatchPositionC1 { get; set; }
        [DataMember] public double MatchPositionC2 { get; set; }
        [DataMember] public double MatchVPP { get; set; }
        [DataMember] public int MatchPresetMode { get; set; }
        [DataMember] public double MatchPositionC1SetPoint { get; set; }
        [DataMember] public double MatchPositionC2SetPoint { get; set; }
    }

    [DataContract]
    public class AITRfMatchData
    {
    }

    [DataContract]
    public class AITPumpData
    {
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceModule { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool IsError { get; set; }
        [DataMember] public bool IsWarning { get; set; }
        [DataMember] public bool IsOn { get; set; }
        [DataMember] public bool IsDryPumpEnable { get; set; }
        [DataMember] public bool IsN2PressureEnable { get; set; }
        [DataMember] public bool IsWaterFlowEnable { get; set; }
    }

    [DataContract]
    public class AITChillerData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceModule { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool IsError { get; set; }
        [DataMember] public bool IsWarning { get; set; }
        [DataMember] public bool IsPowerOn { get; set; }
        [DataMember] public double ScaleMax { get; set; }
        [DataMember] public double ScaleMin { get; set; }
        [DataMember] public double SetPoint { get; set; }
        [DataMember] public double FeedBack { get; set; }
        [DataMember] public double CoolantInletFeedBack { get; set; }
        [DataMember] public double CoolantOutletFeedBack { get; set; }
        [DataMember] public string Unit { get; set; }
    }

    [DataContract]
    public class AITCylinderData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool OpenFeedback { get; set; }
        [DataMember] public bool CloseFeedback { get; set; }
        [DataMember] public bool OpenSetPoint { get; set; }
        [DataMember] public bool CloseSetPoint { get; set; }
    }

    [DataContract]
    public class AITHeaterData
    {
        [DataMember] public string Module { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public double FeedBack { get; set; }
        [DataMember] public double MonitorTcFeedBack { get; set; }
        [DataMember] public double CoolantInletTcFeedback { get; set; }
        [DataMember] public double CoolantOutletTcFeedback { get; set; }
        [DataMember] public double Scale { get; set; }
        [DataMember] public double SetPoint { get; set; }
        [DataMember] public bool IsPowerOn { get; set; }
        [DataMember] public bool IsPowerOnSetPoint { get; set; }
        [DataMember] public bool IsControlTcBroken { get; set; }
        [DataMember] public bool IsMonitorTcBroken { get; set; }
        [DataMember] public string Unit { get; set; }
        [DataMember] public bool IsTcDeviation { get; set; }
    }

    [DataContract]
    public class AITBoostPumpData
    {
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public bool IsError { get; set; }
        [DataMember] public bool IsRunning { get; set; }
        [DataMember] public double EnableSetPoint { get; set; }
        [DataMember] public double PressureSetPoint { get; set; }
        [DataMember] public double InverterFrequency { get; set; }
        [DataMember] public double PressureSetPointMax { get; set; }
        [DataMember] public bool EnableFrequency { get; set; }
    }

    [DataContract]
    public class AITMfcData
    {
        [DataMember] public string Type { get; set; }
        [DataMember] public string UniqueName { get; set; }
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public double FeedBack { get; set; }
        [DataMember] public double SetPoint { get; set; }
        [DataMember] public double Scale { get; set; }
        [DataMember] public bool IsOffline { get; set; }
    }

    [DataContract]
    public class AITPressureMeterData
    {
        [DataMember] public string DeviceName { get; set; }
        [DataMember] public string DeviceSchematicId { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public double FeedBack { get; set; }
        [DataMember] public string Unit { get; set; }
        [DataMember] public bool GaugeAlarm { get; set; }
        [DataMember] public string FormatString { get; set; }
    }

    [DataContract]
    public class AITSignalTowerData
    {
        [DataMember] public bool IsGreenLightOn { get; set; }
        [DataMember] public bool IsRedLightOn { get; set; }
        [DataMember] public bool IsYellowLightOn { get; set; }
        [DataMember] public bool IsWhiteLightOn { get; set; }
        [DataMember] public bool IsBlueLightOn { get; set; }
        [DataMember] public bool IsBuzzerOn { get; set; }
    }

    public static class AITRfOperation
    {
        public const string ON_OFF = "SetPowerOnOff";
        public const string POWER_ON_OFF = "SetPowerOnOff";
        public const string SET_POWER = "SetPower";
        public const string SET_POWER_QUIETLY = "SetPowerQuietly";
        public const string SET_MATCH_PRESET_POWER = "SetMatchPresetPower";
        public const string SET_MATCH_PRESET_MODE = "SetMatchProcessMode";
        public const string SET_MATCH_C1 = "SetMatchPositionC1";
        public const string SET_MATCH_C2 = "SetMatchPositionC2";
        public const string SET_MATCH_C1_C2 = "SetMatchPosition";
        public const string SetC1 = "SetMatchPositionC1";
        public const string SetC2 = "SetMatchPositionC2";
        public const string SetMatchPosition = "SetMatchPosition";
        public const string SetMatchMode = "SetMatchProcessMode";
    }

    public static class AITPressureControlOperation
    {
        public const string SetTVPressure = "SetTVPressure";
        public const string SetTvPosition = "SetTvPosition";
        public const string SetTVMode = "SetTVMode";
        public const string SetChamberPressure = "SetChamberPressure";
    }

    public static class AITBoostPumpOperation
    {
        public const string EnableSwicth = "EnableSwitch";
        public const string PressureSetPoint = "PressureSetPoint";
    }

    public enum PressureCtrlMode
    {
        PositionCtrl = 0,
        PressureCtrl = 1,
        Regulation = PressureCtrl,
    }

    public enum EnumRfMatchTuneMode
    {
        Auto = 0,
        Man = 1,
    }

    /// <summary>Control mode digit of the generator status word.</summary>
    public enum EnumRfPowerControlMode
    {
        Analog = 0,
        RS232 = 1,
        Panel = 2,
    }

    /// <summary>Work mode digit of the generator status word.</summary>
    public enum EnumRfPowerWorkMode
    {
        ContinuousWave = 0,
        Pulse = 1,
    }
}

namespace MECF.Framework.Common.CommonData
{
    public enum TowerLightStatus
    {
        OFF = 0,
        ON = 1,
        BLINKING = 2,
        Unknown = 3,
    }
}
