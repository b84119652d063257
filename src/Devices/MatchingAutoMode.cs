/*
 * Lists two automatic matching modes, Hold (zero) and Preset (one).
 */
namespace VirgoRT.Devices
{
    public enum MatchingAutoMode
    {
        Hold,
        Preset
    }
}
