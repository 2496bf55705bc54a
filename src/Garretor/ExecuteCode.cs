namespace Garretor
{
    /// <summary>
    /// 执行结果代码
    /// </summary>
    public enum ExecuteCode
    {
        /// <summary>
        /// 成功
        /// </summary>
        Succeed,
        /// <summary>
        /// 失败
        /// </summary>
        Failed
    }
}
