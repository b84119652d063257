namespace VirgoCommon
{
    /// <summary>
    /// States of the system entity (RouteManager).
    /// </summary>
    public enum RtState
    {
        Init = 0,
        Idle,
        Homing,
        Transfer,
        AutoIdle,
        Ready,
        ReturnWafer,
        Error,
        Any,
    }

    /// <summary>
    /// States of a process chamber entity (PMEntity).
    /// </summary>
    public enum PMState
    {
        Init = 0,
        Idle,
        Error,
        Home,
        OpenSlitDoor,
        CloseSlitDoor,
        WaitLiftpin,
        WaitingForPinDown,
        MoveGuidePin,
        PrepareTrans,
        PostTrans,
        PreProcess,
        Process,
        PostProcess,
        Clean,
        CleanReady,
        Pumping,
        LaunchPump,
        Vent,
        Purge,
        LeakCheck,
        GasFlow,
        Heat,
        RfPower,
        MFCVerification,
        AllMFCVerification,
    }

    /// <summary>
    /// Whether a chamber is driven by the scheduler (Auto) or by the operator (Manual).
    /// </summary>
    public enum AutoFlag
    {
        Manual = 0,
        Auto = 1,
    }

    /// <summary>
    /// Operation names; "{Module}.{RtOperation}" is the OP name the UI calls.
    /// </summary>
    public enum RtOperation
    {
        ENABLE,
        SetIntValue,
        PM_Abort,
        PM_AbortRecipe,
        PM_AllMFCVerification,
        PM_AutoFunction,
        PM_CyclePurge,
        PM_DeleteLeakCheck,
        PM_GasFlow,
        PM_Heating,
        PM_LeakCheck,
        PM_LockLid,
        PM_MFCVerification,
        PM_ManualFunction,
        PM_MoveGuidePin,
        PM_MoveLiftPin,
        PM_OfflineMode,
        PM_OnlineMode,
        PM_Pump,
        PM_Pumping,
        PM_Reset,
        PM_RfPower,
        PM_RunRecipe,
        PM_SkipRecipeStep,
        PM_UnlockLid,
        PM_Venting,
    }
}
