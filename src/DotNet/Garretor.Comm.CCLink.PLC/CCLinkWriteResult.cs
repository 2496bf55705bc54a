namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// CCLink写入结果类
    /// </summary>
    internal class CCLinkWriteResult : CCLinkResult
    {
        /// <summary>
        /// 初始的结果构造函数
        /// </summary>
        /// <param name="commResult">写入结果</param>
        /// <param name="errCode">写入报文</param>
        /// <param name="totalRecv">返回报文</param>
        public CCLinkWriteResult(bool commResult, short errCode, byte[] totalRecv) : base(commResult, errCode, totalRecv)
        {
        }
    }
}
