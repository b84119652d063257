namespace VirgoRT.Devices
{
    /// <summary>
    /// State of an RF generator (and of the Comet bias match): power on/off, unknown until the
    /// first reply, and error.
    /// </summary>
    public enum GeneratorStatus
    {
        ON,
        OFF,
        Unknown,
        ERROR
    }
}
