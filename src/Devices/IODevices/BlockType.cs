/*
 * Names memory block kinds, each fixed to a hexadecimal code value.
 */
namespace VirgoRT.Devices.IODevices
{
    public enum BlockType
    {
        CIO = 0x30,
        WR = 0x31,
        D = 0x82
    }
}
