using System;

namespace Garretor
{
    /// <summary>
    /// 参数校验
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// 校验参数不为空
        /// </summary>
        /// <param name="value">参数值</param>
        /// <param name="parameterName">参数名</param>
        public static void NotNull<T>(T value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        /// <summary>
        /// 校验参数在[min, max]范围内
        /// </summary>
        /// <param name="parameterName">参数名</param>
        /// <param name="value">参数值</param>
        /// <param name="min">最小值</param>
        /// <param name="max">最大值</param>
        public static void Range(string parameterName, int value, int min, int max)
        {
            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, $"{parameterName}必须在{min}到{max}之间");
            }
        }

        /// <summary>
        /// 校验参数不小于min
        /// </summary>
        /// <param name="parameterName">参数名</param>
        /// <param name="value">参数值</param>
        /// <param name="min">最小值</param>
        public static void RangeMin(string parameterName, int value, int min)
        {
            Range(parameterName, value, min, int.MaxValue);
        }
    }
}
