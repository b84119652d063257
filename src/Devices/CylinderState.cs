namespace VirgoRT.Devices
{
    /// <summary>
    /// Cylinder position from its two sensors. The values are also the int SetPoint codes that
    /// IoCylinder casts back (0 close, 1 open, 2 unknown, 3 error). Extend/Retract are the names
    /// JetPM uses for the same two positions.
    /// </summary>
    public enum CylinderState
    {
        Close = 0,
        Open = 1,
        Unknown = 2,
        Error = 3,

        Extend = Open,
        Retract = Close
    }
}
