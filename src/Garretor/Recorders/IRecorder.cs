namespace Garretor.Recorders
{
    /// <summary>
    /// 访问记录器
    /// </summary>
    public interface IRecorder
    {
        /// <summary>
        /// 记录一次访问
        /// </summary>
        /// <param name="operation">操作(Read/Write)</param>
        /// <param name="address">地址</param>
        /// <param name="value">值</param>
        /// <param name="code">执行结果</param>
        void Record(string operation, object address, object value, ExecuteCode code);
    }
}
