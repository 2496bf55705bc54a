/*
 * Distinguishes cache blocks used for reading from those used for writing.
 */
namespace Garretor.Comms.CCLink
{
    public enum CacheBlockType
    {
        Read,
        /// <summary>
        /// 必须立即写入
        /// </summary>
        Write
    }
}
