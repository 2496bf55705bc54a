/*
 * Serves as the base for accessors that turn a raw ICCLinkResult into an ExecuteResult. A derived
 * class performs the exchange and passes the result to HandleReadResult or HandleWriteResult. Both
 * of these go through Handle, which maps the result to Succeed or Failed, logs any failure with
 * the result's exception, and can record the access. Derived classes must also supply Reset and
 * ResetAsync.
 */
using Garretor.Comms.CCLink;
using Garretor.Recorders;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace Garretor.Comms.Accessors
{
    /// <summary>
    /// 分类访问器基类:处理通讯结果并写访问记录
    /// </summary>
    /// <typeparam name="TValue">值类型</typeparam>
    /// <typeparam name="TConfig">配置类型</typeparam>
    /// <typeparam name="TResult">通讯结果类型</typeparam>
    abstract class ClassificationAccessor<TValue, TConfig, TResult> where TResult : ICCLinkResult
    {
        /// <summary>
        /// May be null: the constructor does not check it, and Handle then skips recording.
        /// </summary>
        private readonly IRecorder _recorder;
        private readonly ILogger _logger;

        protected ClassificationAccessor(TConfig config, IRecorder recorder, ILogger logger)
        {
            // config is only checked, never stored; logger must be non-null because Handle uses it
            // without a null check.
            Check.NotNull(config, nameof(config));
            Check.NotNull(logger, nameof(logger));

            _recorder = recorder;
            _logger = logger;
        }

        /// <summary>
        /// 处理读取结果
        /// </summary>
        protected ExecuteResult<T> HandleReadResult<T>(TResult result, CCLinkAddress address, T value, bool ifWriteAccessRecord)
        {
            var code = Handle("Read", result, address, value, ifWriteAccessRecord);
            // On failure the value is replaced by default(T), such as 0, false or null, so callers
            // must check Code before using Result.
            return new ExecuteResult<T>(code, code == ExecuteCode.Succeed ? value : default);
        }

        /// <summary>
        /// 处理写入结果
        /// </summary>
        protected ExecuteResult HandleWriteResult(TResult result, CCLinkAddress address, object value, bool ifWriteAccessRecord)
        {
            return new ExecuteResult(Handle("Write", result, address, value, ifWriteAccessRecord));
        }

        private ExecuteCode Handle(string operation, TResult result, CCLinkAddress address, object value, bool ifWriteAccessRecord)
        {
            var code = result.IsError() ? ExecuteCode.Failed : ExecuteCode.Succeed;
            if (code != ExecuteCode.Succeed)
            {
                _logger.LogError(result.Exception, $"{operation}失败,address:{address}");
            }
            // The access is recorded on success and on failure alike, with the value as passed in;
            // for a failed read, that is the value before HandleReadResult clears it.
            if (ifWriteAccessRecord)
            {
                _recorder?.Record(operation, address, value, code);
            }
            return code;
        }

        public abstract ExecuteResult Reset(CCLinkAddress address, int count, TValue value, bool ifWriteAccessRecord = true);

        public abstract Task<ExecuteResult> ResetAsync(CCLinkAddress address, int count, TValue value, bool ifWriteAccessRecord = true);
    }
}
