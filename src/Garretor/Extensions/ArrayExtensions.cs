/*
 * Wraps Array.FindIndex as an extension, so a null array or a null match throws
 * ArgumentNullException.
 */
using System;

namespace Garretor
{
    /// <summary>
    /// 数组扩展
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// 查找第一个满足条件的元素索引,未找到返回-1
        /// </summary>
        public static int FindIndex<T>(this T[] array, Predicate<T> match)
        {
            return Array.FindIndex(array, match);
        }
    }
}
