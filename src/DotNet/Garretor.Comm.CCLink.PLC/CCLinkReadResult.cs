using System;

namespace Garretor.Comms.CCLink
{

    /// <summary>
    /// CCLink读取结果类
    /// </summary>
    internal class CCLinkReadResult : CCLinkResult
    {
        /// <summary>
        /// 统一构造函数
        /// </summary>
        /// <param name="commResult">操作结果</param>
        /// <param name="errCode">错误代码</param>
        /// <param name="totalRecv">接受回的消息</param>
        /// <param name="data">读取的数据</param>
        public CCLinkReadResult(bool commResult, short errCode, Byte[] totalRecv, Int16[] data) : base(commResult, errCode, totalRecv)
        {
            // CCLinkClient passes an empty array, not null, on transport or device failure.
            // Chunked reads hold all words in order.
            Data = data;

        }

        /// <summary>
        /// 获取读取到的数据
        /// </summary>
        public Int16[] Data { get; set; }


    }
}
