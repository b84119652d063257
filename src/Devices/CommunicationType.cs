namespace VirgoRT.Devices
{
    /// <summary>
    /// How a generator is controlled; the same code as the "*.CommunicationType" settings,
    /// where 1 means serial.
    /// </summary>
    public enum CommunicationType
    {
        Analogue = 0,
        RS232 = 1
    }
}
