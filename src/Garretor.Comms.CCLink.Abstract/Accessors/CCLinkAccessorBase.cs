using System;

namespace Garretor.Comms.Accessors
{
    /// <summary>
    /// CCLink访问器基类
    /// </summary>
    /// <typeparam name="TConfig">配置类型</typeparam>
    public abstract class CCLinkAccessorBase<TConfig> : IDisposable
    {
        /// <summary>
        /// 配置信息
        /// </summary>
        public TConfig Config { get; protected set; }

        /// <summary>
        /// 是否已成功打开
        /// </summary>
        public bool OpendSucceed { get; protected set; }

        /// <summary>
        /// 信号(位)访问器
        /// </summary>
        public ISignalAccessor<CCLinkAddress> SignalAccessor { get; protected set; }

        /// <summary>
        /// 数据(字)访问器
        /// </summary>
        public IDataAccessor<CCLinkAddress, short> DataAccessor { get; protected set; }

        /// <summary>
        /// 初始化,在两个访问器设置后调用
        /// </summary>
        protected void Init()
        {
            Check.NotNull(SignalAccessor, nameof(SignalAccessor));
            Check.NotNull(DataAccessor, nameof(DataAccessor));
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
