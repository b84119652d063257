/*
 * Holds the text pieces for RF generator messages: the terminator, the field delimiter and the
 * command codes.
 */
namespace VirgoRT.Devices
{    
    internal static class AdTecRfMessage
    {
        public const string EOF = "\r";
        public const char DELIMITER = ' ';

        public const string MANUAL = "MANUAL";
        public const string RS232  = "***";
       // Message command code
       public const string SET_POWER = " W";
       public const string RF_ON = "G";
       public const string RF_OFF = "S";
       public const string ERR_RES = "N";
       public const string QUERY = "Q";
       public const string RESET = "RESET";
       // Internal use only
       public const string CHK_COMM = "HS";

       /// <summary>
       /// Unlike the others, this is a mutable static field rather than a constant.
       /// </summary>
       public static string ANALOG = "";
    }
}
