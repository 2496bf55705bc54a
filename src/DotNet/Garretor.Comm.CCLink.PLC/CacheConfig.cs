namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// With no blocks, every access goes straight to the inner client.
    /// </summary>
    public class CacheConfig
    {
        /// <summary>
        /// 使能
        /// </summary>
        public bool Enable { get; set; } = true;

        /// <summary>
        /// 缓存块配置
        /// </summary>
        public CacheBlockConfig[] CacheBlocks { get; set; } = System.Array.Empty<CacheBlockConfig>();

    }
}
