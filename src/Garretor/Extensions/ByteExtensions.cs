/*
 * Reinterprets bytes as shorts with Buffer.BlockCopy, which follows the machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garretor
{
    /// <summary>
    /// 字节序列扩展
    /// </summary>
    public static class ByteExtensions
    {
        /// <summary>
        /// 每两个字节(低字节在前)转为一个short
        /// </summary>
        public static short[] ToShorts(this IEnumerable<byte> bytes)
        {
            var array = bytes.ToArray();
            // An odd length rounds up: 3 bytes give 2 shorts, and on a little-endian machine the
            // last one's high byte stays 0.
            var shorts = new short[(array.Length + 1) / 2];
            Buffer.BlockCopy(array, 0, shorts, 0, array.Length);
            return shorts;
        }
    }
}
