using System;

namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// CCLink通讯结果
    /// </summary>
    internal interface ICCLinkResult
    {
        /// <summary>
        /// 异常对象
        /// </summary>
        Exception Exception { get; }

        /// <summary>
        /// 是否发生错误
        /// </summary>
        bool IsError();
    }
}
