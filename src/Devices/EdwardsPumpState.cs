namespace VirgoRT.Devices
{
    /// <summary>
    /// Same layout as the Sky pump state: power, link, unknown and error.
    /// </summary>
    public enum EdwardsPumpState
    {
        ON,
        OFF,
        Connected,
        Disconnected,
        Unknown,
        ERROR
    }
}
