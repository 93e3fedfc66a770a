using System;
using System.Text;

namespace Common.Utils
{
    public static class HexUtils
    {
        /// <summary>
        /// Upper-case hex without separators, e.g. "0A1B".
        /// </summary>
        public static string ToHexString(byte[] data)
        {
            if (data == null) return null;
            var hex = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }

        public static byte[] FromHexString(string hex)
        {
            if (hex == null) return null;
            var data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return data;
        }

        /// <summary>
        /// Compares two hex ATRs on the bits set in the hex mask. False for a null ATR or when the
        /// lengths differ.
        /// </summary>
        public static bool AreEqual(string atr, string expectedAtr, string mask)
        {
            if (atr == null || expectedAtr == null || mask == null) return false;
            if (atr.Length != expectedAtr.Length || atr.Length != mask.Length) return false;
            byte[] actual = FromHexString(atr);
            byte[] expected = FromHexString(expectedAtr);
            byte[] bits = FromHexString(mask);
            for (int i = 0; i < actual.Length; i++)
            {
                if ((actual[i] & bits[i]) != (expected[i] & bits[i])) return false;
            }
            return true;
        }
    }
}
