namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// CCLink 转接服务配置
    /// </summary>
    public class ProxyServiceConfig
    {
        /// <summary>
        /// 监听的端口
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 是否启用转发
        /// </summary>
        public bool Enable { get; set; } = false;
        /// <summary>
        /// 监听地址
        /// </summary>
        public string ListenIP { get; set; } = string.Empty;
    }
}
