namespace Garretor
{
    /// <summary>
    /// 执行结果
    /// </summary>
    public class ExecuteResult
    {
        /// <summary>
        /// 初始化执行结果
        /// </summary>
        /// <param name="code">结果代码</param>
        public ExecuteResult(ExecuteCode code)
        {
            Code = code;
        }

        /// <summary>
        /// 结果代码
        /// </summary>
        public ExecuteCode Code { get; }
    }

    /// <summary>
    /// 带返回值的执行结果
    /// </summary>
    /// <typeparam name="T">返回值类型</typeparam>
    public class ExecuteResult<T> : ExecuteResult
    {
        /// <summary>
        /// 初始化执行结果
        /// </summary>
        /// <param name="code">结果代码</param>
        /// <param name="result">返回值</param>
        public ExecuteResult(ExecuteCode code, T result) : base(code)
        {
            Result = result;
        }

        /// <summary>
        /// 返回值
        /// </summary>
        public T Result { get; }
    }
}
