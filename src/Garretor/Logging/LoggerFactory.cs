using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Garretor.Logging
{
    /// <summary>
    /// 全局日志工厂,默认丢弃日志,调用方可设置自己的工厂
    /// </summary>
    public static class LoggerFactory
    {
        /// <summary>
        /// 当前使用的日志工厂
        /// </summary>
        public static ILoggerFactory Instance { get; set; } = NullLoggerFactory.Instance;
    }
}
