using Garretor.Comms.Accessors;

namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// 缓存块配置
    /// </summary>
    public class CacheBlockConfig
    {
        /// <summary>
        /// 缓存块类型
        /// </summary>
        public CacheBlockType CacheBlockType { get; set; }

        /// <summary>
        /// CCLink地址
        /// </summary>
        public CCLinkAddress Address { get; set; }

        /// <summary>
        /// 数据个数
        /// </summary>
        public short Count { get; set; }
    }
}
