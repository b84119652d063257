namespace VirgoRT.Devices
{
    /// <summary>
    /// Dry pump makers, the codes of the "{Module}.DryPump.MFG" setting (1 and 2 are the serial
    /// Sky and Edwards pumps; 3 is the Kashiyama pump driven through IO).
    /// </summary>
    public class PumpModels
    {
        public enum MFG
        {
            KASHIYAMA = 3
        }
    }
}
