/*
 * Unpacks words into bytes, bits or text, as the inverse of the ToShorts and GetShorts extensions.
 */
using System;
using System.Text;

namespace Garretor
{
    /// <summary>
    /// short数组扩展
    /// </summary>
    public static class ShortArrayExtensions
    {
        /// <summary>
        /// 转为字节数组(低字节在前)
        /// </summary>
        public static byte[] ToBytes(this short[] values)
        {
            var bytes = new byte[values.Length * 2];
            // BlockCopy copies raw memory, so on a little-endian machine the low byte comes first.
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// 转为布尔数组(每个字16位,低位在前)
        /// </summary>
        public static bool[] ToBools(this short[] values)
        {
            // Each word always gives 16 bools, so 2 words give 32 bools even if fewer bits were
            // packed.
            var bools = new bool[values.Length * 16];
            for (int i = 0; i < bools.Length; i++)
            {
                // The shift sign-extends a negative word, but & 1 keeps only the tested bit.
                bools[i] = (values[i / 16] >> (i % 16) & 1) == 1;
            }
            return bools;
        }

        /// <summary>
        /// 转为字符串(每个字2个字符,第一个在低字节)
        /// </summary>
        public static string GetString(this short[] values, Encoding encoding, bool isTrimEnd = true, char trimChar = ' ')
        {
            var str = encoding.GetString(values.ToBytes());
            // Only trailing trimChar is removed, so a zero byte left by odd-length text stays in
            // the string.
            return isTrimEnd ? str.TrimEnd(trimChar) : str;
        }
    }
}
