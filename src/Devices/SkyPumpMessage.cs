/*
 * Collects a pump's protocol strings: three SET or READ commands, three GET strings named to match
 * them, and EOF, the CR LF terminator.
 */
namespace VirgoRT.Devices
{
    internal static class SkyPumpMessage
    {
        public const string SET_ON = "@00CON_FDP_ON";

        public const string SET_OFF = "@00CON_FDP_OFF";

        public const string GET_ON = "@00FDP_ONOK";

        public const string GET_OFF = "@00FDP_OFFOK";

        public const string READ_DATA = "@00READ_RUN_PARA";

        public const string GET_DATA = "@00RUN_PARA";


        public const string EOF = "\r\n";
    }
}
