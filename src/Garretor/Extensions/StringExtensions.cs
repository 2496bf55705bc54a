/*
 * Encodes the text and packs its bytes two per word, so "abc" in ASCII gives 3 bytes and 2 shorts.
 */
using System.Text;

namespace Garretor
{
    /// <summary>
    /// 字符串扩展
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// 按编码转为short数组(每个字2个字符,第一个在低字节)
        /// </summary>
        public static short[] GetShorts(this string str, Encoding encoding)
        {
            return encoding.GetBytes(str).ToShorts();
        }
    }
}
