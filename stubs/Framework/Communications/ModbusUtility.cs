// Stand-in for the missing framework: Modbus ASCII helpers.
using System;

namespace MECF.Framework.Common.Utilities
{
    public static class ModbusUtility
    {
        /// <summary>Longitudinal redundancy check: two's complement of the byte sum.</summary>
        public static byte CalculateLrc(byte[] data)
        {
            byte sum = 0;
            foreach (byte b in data) sum = unchecked((byte)(sum + b));
            return unchecked((byte)(-sum));
        }

        /// <summary>"0103000B" -> {0x01, 0x03, 0x00, 0x0B}.</summary>
        public static byte[] HexToBytes(string hex)
        {
            if (hex == null || hex.Length % 2 != 0)
                throw new FormatException("hex string must have an even length");
            var r = new byte[hex.Length / 2];
            for (int i = 0; i < r.Length; i++)
                r[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return r;
        }
    }
}
