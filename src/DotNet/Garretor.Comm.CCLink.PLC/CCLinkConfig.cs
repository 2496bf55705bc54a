namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// CCLink客户端配置
    /// </summary>
    public class CCLinkConfig
    {
        /// <summary>
        /// 目标IP地址
        /// </summary>
        public string IP { get; set; }
        /// <summary>
        /// 目标端口
        /// </summary>
        public int Port { get; set; } = 1025;
        /// <summary>
        /// 是否启用自动重连
        /// </summary>
        public bool EnableReconnect { get; set; } = true;
        /// <summary>
        /// 重连的间隔(单位：ms)
        /// </summary>
        public int ReconnectInterval { get; set; } = 500;

        /// <summary>
        /// 代理服务配置
        /// </summary>
        public ProxyServiceConfig ProxyServiceConfig { get; set; } = new ProxyServiceConfig();

        /// <summary>
        /// 缓存配置
        /// </summary>
        public CacheConfig CacheConfig { get; set; } = new CacheConfig();
    }
}
