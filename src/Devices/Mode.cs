/*
 * Distinguishes read access (value zero) from write access (value one).
 */
namespace VirgoRT.Devices
{
    public enum Mode
    {
        Read,
        Write
    }
}
