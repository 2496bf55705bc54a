/*
 * Serializes any object with System.Text.Json's default options, using the object's runtime type.
 */
using System.Text.Json;

namespace Garretor
{
    /// <summary>
    /// 对象扩展
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// 序列化为JSON
        /// </summary>
        public static string ToJson(this object obj)
        {
            return JsonSerializer.Serialize(obj);
        }
    }
}
