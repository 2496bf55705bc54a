/*
 * Packs bools into words, with bool i going to bit i % 16 of word i / 16.
 */
namespace Garretor
{
    /// <summary>
    /// 布尔数组扩展
    /// </summary>
    public static class BoolArrayExtensions
    {
        /// <summary>
        /// 每16个布尔值(低位在前)转为一个short
        /// </summary>
        public static short[] ToShorts(this bool[] bools)
        {
            // Rounds up, so 17 bools give (17 + 15) / 16 = 2 words and the unused bits stay 0.
            var shorts = new short[(bools.Length + 15) / 16];
            for (int i = 0; i < bools.Length; i++)
            {
                if (bools[i])
                {
                    shorts[i / 16] |= (short)(1 << (i % 16));
                }
            }
            return shorts;
        }
    }
}
