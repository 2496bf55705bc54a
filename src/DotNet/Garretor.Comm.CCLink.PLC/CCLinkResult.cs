using System;

namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// CCLink通讯结果类
    /// </summary>
    internal abstract class CCLinkResult : ICCLinkResult
    {
        /// <summary>
        /// 初始化 构造函数
        /// </summary>
        /// <param name="commResult">通讯结果</param>
        /// <param name="errCode">报文结果</param>
        /// <param name="totalRecv">总报文接受</param>
        public CCLinkResult(bool commResult, short errCode, Byte[] totalRecv)
        {
            CommResult = commResult;
            ErrCode = errCode;
            TotalRecv = totalRecv;
            // Exception stays null on success. A transport failure takes precedence over the end
            // code; otherwise a non-zero code gives a message with the code and the whole response
            // in hex.
            if (!CommResult)
            {
                Exception = new Exception("CCLink访问失败,失败代码:TCP连接失败.");
            }
            else if (errCode != 0x0000)
            {
                Exception = new Exception($"CCLink访问失败,失败代码:{errCode}{Environment.NewLine}响应结果:{BitConverter.ToString(totalRecv)}");
            }
        }
        /// <summary>
        /// 提交结果说明
        /// </summary>
        public bool CommResult { get; }
        /// <summary>
        /// PLC返回结果
        /// </summary>
        public short ErrCode { get; }
        /// <summary>
        /// 接受返回数据
        /// </summary>
        public Byte[] TotalRecv { get; }
        /// <summary>
        /// 异常对象
        /// </summary>
        public Exception Exception { get; }
        /// <summary>
        /// 是否发生错误
        /// </summary>
        public bool IsError() {
            // True under the same conditions that set Exception.
            return !CommResult || ErrCode != 0x0000;
        }
    }
}
