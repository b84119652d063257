namespace VirgoCommon
{
    /// <summary>
    /// Device names of a chamber. Each value is both the device Name and the "{Module}.{X}" key
    /// the DEVICE lookups, the SC items ("PMA.BiasRf.*", "PMA.DryPump.Port") and the recipe
    /// items ("Rf.*", "PressureControl.*") are built from, so the same text must stand in the
    /// device model file and in DeviceManager.
    /// </summary>
    public static class VirgoDevice
    {
        public const string D_RFPower = "Rf";
        public const string D_RFPowerBias = "BiasRf";
        public const string BiasRF = D_RFPowerBias;
        public const string D_RFMatch = "match";
        public const string RFMATCH = D_RFMatch;
        public const string D_Chiller = "Chiller";
        public const string D_PressureCTRL = "PressureControl";

        // Sky, Edwards and Kashiyama pumps are all the chamber's one dry pump.
        public const string D_MainPump = "DryPump";
        public const string DryPump = D_MainPump;
        public const string EdwardsPump = D_MainPump;
        public const string PumpCtrl1 = "PumpCtrl1";

        public const string D_Lid = "Lid";
        public const string D_SlitDoor = "SlitDoor";
        public const string D_LiftPin = "LiftPin";
        public const string D_PinSmall = "PinSmall";
        public const string D_PinMedium = "PinMedium";

        public const string Valve_SoftPumping = "ValveSoftPumping";
        public const string Valve_FastPumping = "ValveFastPumping";
        public const string Valve_Process = "ValveProcess";
        public const string Valve_FastVent = "ValveFastVent";
        public const string Valve_Purge = "ValvePurge";
        public const string Valve_MFC1 = "ValveMfc1";
        public const string Valve_MFC2 = "ValveMfc2";
        public const string Valve_MFC3 = "ValveMfc3";
        public const string Valve_MFC4 = "ValveMfc4";
        public const string Valve_MFC5 = "ValveMfc5";
    }
}
