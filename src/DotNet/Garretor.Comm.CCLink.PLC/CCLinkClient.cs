using Garretor.Comms.Accessors;
using Garretor.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// CCLink客户端
    /// </summary>
    internal class CCLinkClient : IDisposable, ICCLinkClient
    {
        #region Private Field
        /// <summary>
        /// 底层的TCP客户端
        /// </summary>
        private readonly SimpleTcpClient _simpleTcpClient;
        /// <summary>
        /// 是否已经释放对象
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// TCP转接服务
        /// </summary>
        private CCLinkProxy _ccLinkProxy;

        /// <summary>
        /// 日志
        /// </summary>
        private readonly ILogger _logger;

        #endregion

        /// <summary>
        /// Set only through OnStatusChanged, which also raises StatusChanged with the same value.
        /// </summary>
        public CCLinkClientStatus Status { get; private set; }

        public event EventHandler<CCLinkClientStatus> StatusChanged;

        #region Private Field
        /// <summary>
        /// 锁对象
        /// </summary>
        private object _sync = new object();
        /// <summary>
        /// 数据缓冲区
        /// </summary>
        private byte[] _buffer = new byte[64 * 1024];
        #endregion

        #region Constructor
        /// <summary>
        /// CCLink客户端的构造函数
        /// </summary>
        /// <param name="config">配置信息</param>
        public CCLinkClient(CCLinkConfig config)
        {
            Check.NotNull(config, nameof(config));
            _simpleTcpClient = new SimpleTcpClient(config, LoggerFactory.Instance.CreateLogger<SimpleTcpClient>());
            _simpleTcpClient.ConnectStatus += SimpleTcpClient_ConnectStatus;
            if (config.ProxyServiceConfig.Enable)
            {
                // The proxy exists only when enabled in config; every later use is
                // null-conditional.
                _ccLinkProxy = new CCLinkProxy(config, this, LoggerFactory.Instance.CreateLogger<CCLinkProxy>());
            }
            _logger = LoggerFactory.Instance.CreateLogger<CCLinkClient>();
        }

        #endregion
        /// <summary>
        /// 获取接受数据总长度
        /// </summary>
        /// <param name="result">接受数据</param>
        /// <returns>返回长度</returns>
        static short GetRecvLength(Byte[] result)
        {
            // Length field at bytes 7–8 of the response, in host byte order. It counts the 2-byte
            // end code plus the data, so the data length is this value minus 2.
            return BitConverter.ToInt16(result, 7);
        }

        /// <summary>
        /// 读取首个子报头
        /// </summary>
        /// <param name="result">接收结果</param>
        static short GetErrCode(Byte[] result)
        {
            // End code at bytes 9–10; 0 means success. Data, when present, starts at byte 11.
            return BitConverter.ToInt16(result, 9);
        }

        /// <summary>
        /// 同步打开
        /// </summary>
        /// <returns>是否成功</returns>
        [Obsolete("请使用OpenAsync")]
        public bool Open()
        {
            // Connecting is raised before the socket opens; Connected or ConnectFailed arrives
            // later through the ConnectStatus event.
            OnStatusChanged(CCLinkClientStatus.Connecting);
            _simpleTcpClient.Open();
            _ccLinkProxy?.Start();
            return true;
        }

        private void SimpleTcpClient_ConnectStatus(object sender, bool e)
        {
            if (e)
            {
                OnStatusChanged(CCLinkClientStatus.Connected);
            }
            else
            {
                // A drop while the TCP client is still open is treated as reconnecting and
                // reported as Connecting; once closed it is ConnectFailed.
                if( _simpleTcpClient.IsOpen ) 
                {
                    OnStatusChanged(CCLinkClientStatus.Connecting);
                }
                else
                {
                    OnStatusChanged(CCLinkClientStatus.ConnectFailed);
                }
            }
        }

        /// <summary>
        /// 异步打开
        /// </summary>
        /// <returns>是否打开成功</returns>
        public async Task<bool> OpenAsync()
        {
            try
            {
                // Open blocks, so it runs on the thread pool and StatusChanged handlers may run on
                // a pool thread. Any exception, including one from the proxy start, yields false.
                await Task.Run(() =>
                {
                    OnStatusChanged(CCLinkClientStatus.Connecting);
                    _simpleTcpClient.Open();
                    _ccLinkProxy?.Start();
                }).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// 当前状态改变
        /// </summary>
        private void OnStatusChanged(CCLinkClientStatus status)
        {
            // Status is set before the event so handlers that read Status see the new value.
            Status = status;
            StatusChanged?.Invoke(this, status);
        }
        /// <summary>
        /// 同步关闭
        /// </summary>
        public void Close()
        {
            // Closed is reported only after both the socket and the proxy are stopped.
            _simpleTcpClient.Close();
            _ccLinkProxy?.Stop();
            OnStatusChanged(CCLinkClientStatus.Closed);
        }

        /// <summary>
        /// 发送一个原始报文
        /// </summary>
        /// <param name="data">数据内容</param>
        /// <param name="recv">接收数据</param>
        /// <returns>是否成功</returns>
        internal bool TryWriteRaw(ArraySegment<byte> data, out Byte[] recv)
        {
            // The first timing covers the wait for _sync and the restarted one covers the round
            // trip. Each is logged only above 5 ms.
            Stopwatch watch = Stopwatch.StartNew();
            var count = 0;
            lock (_sync)
            {
                LogTraceWhen("TryWriteRaw等待锁", watch.ElapsedMilliseconds);
                watch.Restart();
                // A read that returns 0 bytes counts as a failure, the same as a failed write.
                if (_simpleTcpClient.WriteData(data.Array, data.Offset, data.Count) && (count = _simpleTcpClient.ReadData(_buffer)) != 0)
                {
                    // _buffer is shared by all calls, so the reply is copied out before the lock
                    // is released.
                    recv = _buffer.Take(count).ToArray();
                    LogTraceWhen("TryWriteRaw MC指令响应", watch.ElapsedMilliseconds);
                    return true;
                }
                recv = Array.Empty<Byte>();
                return false;
            }
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="address">读取起始地址</param>
        /// <param name="count">读取的数量(单位：short/Int16)</param>
        /// <returns>读取结果</returns>
        public CCLinkReadResult ReadData(CCLinkAddress address, Int16 count)
        {
            // lock is reentrant, so holding _sync across the recursion and ReadDataPart keeps
            // every chunk of one request together.
            lock (_sync)
            {
                // One request carries at most 960 words, and larger counts are split. Example:
                // 2000 → 960, 960, 80.
                if (count <= 960) return ReadDataPart(address, count);
                else
                {
                    // 在这里分解
                    List<Int16> total = new List<short>();
                    List<Byte> totalRecv = new List<byte>();
                    CCLinkReadResult readDataResult = ReadDataPart(address, 960);
                    // A failed chunk returns its own result and drops the words already read.
                    if (readDataResult.IsError()) return readDataResult;
                    total.AddRange(readDataResult.Data);
                    totalRecv.AddRange(readDataResult.TotalRecv);
                    readDataResult = ReadData(new CCLinkAddress(address.Area, address.Address + 960), (short)(count - 960));
                    if (readDataResult.IsError()) return readDataResult;
                    total.AddRange(readDataResult.Data);
                    totalRecv.AddRange(readDataResult.TotalRecv);
                    // The merged result reports code 0 and concatenates the raw responses of all
                    // chunks.
                    return new CCLinkReadResult(true, 0, totalRecv.ToArray(), total.ToArray());
                }
            }
        }

        /// <summary>
        /// 读取数据(字单位，使用E1协议的模式5指令)
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="count">数量</param>
        /// <returns>接收数据</returns>
        private CCLinkReadResult ReadDataPart(CCLinkAddress address, Int16 count)
        {
            if (count == 0)
            {
                // Logged before the 1..960 range check so that zero-length requests leave a trace.
                _logger.LogDebug($"0长度请求,address:{address}");
            }
            Check.Range(nameof(count), count, 1, 960);
            lock (_sync)
            {
                // Byte 7 is the request length. It is 12 here because a read has no payload, the
                // same value WriteDataPart computes as 12 + 2 × words. The full frame is 21 bytes.
                List<byte> request = new List<byte>()
                {
                    80, 0, 0, 255, 255, 3, 0, 12 + 0, 0, 16, 0, 1, 4, 0, 0
                };
                // Only the first three bytes from BitConverter are sent; on a little-endian host
                // these are the low 24 bits. The area code and the 2-byte word count follow.
                request.AddRange(BitConverter.GetBytes(address.Address).Take(3));
                request.Add(address.Area.ToAreaCode());
                request.AddRange(BitConverter.GetBytes(count));

                if (TryWriteRaw(new ArraySegment<byte>(request.ToArray()), out Byte[] recv))
                {
                    var recvLength = GetRecvLength(recv);
                    var recvCode = GetErrCode(recv);
                    // Data is taken only on end code 0. Example: 3 words → length 8 → skip 11,
                    // take 6 bytes → 3 shorts.
                    var recvData = recvCode == 0 ? recv.Skip(11).Take(recvLength - 2).ToShorts() : Array.Empty<Int16>();
                    if (recvData.Length == 0 && recvCode == 0)
                    {
                        _logger.LogDebug($"0长度返回,address:{address}");
                    }
                    // A device error still has commResult true; callers use IsError, which also
                    // checks the code.
                    return new CCLinkReadResult(commResult: true, errCode: recvCode, totalRecv: recv, recvData);
                }
                // errCode -1 marks a transport failure with no response.
                return new CCLinkReadResult(commResult: false, errCode: -1, totalRecv: Array.Empty<Byte>(), Array.Empty<Int16>());
            }
        }

        /// <summary>
        /// 异步读取数据
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="count">读取数量</param>
        /// <returns>结果</returns>
        public async Task<CCLinkReadResult> ReadDataAsync(CCLinkAddress address, Int16 count)
        {
            // ReadData blocks, so it runs on the thread pool; it still waits on _sync behind any
            // other exchange.
            return await Task.Run(() => ReadData(address, count)).ConfigureAwait(false);
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="data">数据内容</param>
        /// <returns>结果</returns>
        public CCLinkWriteResult WriteData(CCLinkAddress address, Int16[] data)
        {
            lock (_sync)
            {
                // Uses the same 960-word split as ReadData. Chunks go out in order and stop at the
                // first error, so earlier chunks remain written on the device.
                if (data.Length <= 960) return WriteDataPart(address, data);
                else
                {
                    //分解为每个960的数据
                    CCLinkWriteResult result = WriteDataPart(address, data.Take(960).ToArray());
                    if (result.IsError()) return result;
                    return WriteData(new CCLinkAddress(address.Area, address.Address + 960), data.Skip(960).ToArray());
                }
            }
        }
        /// <summary>
        /// 写入数据内容
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="data">数据内容</param>
        /// <returns>返回的结果</returns>
        private CCLinkWriteResult WriteDataPart(CCLinkAddress address, Int16[] data)
        {
            lock (_sync)
            {
                short len = (short)data.Length;
                // Counts the bytes after the length field: 12 plus 2 per word. Example: 960 words
                // → 1932.
                short reqLen = (short)(12 + data.Length * 2);
                List<byte> request = new List<byte>()
                {
                    80
                    ,0 //pc no
                    ,0 //reserved
                    ,0xFF //network no
                    ,0xFF //station no
                    ,0x03
                    ,0x00
                }; //头信息
                request.AddRange(ShortArrayExtensions.ToBytes(new short[] { reqLen }));
                request.AddRange(new byte[] 
                                      { 16,0
                                        ,1 // 命令
                                        ,20 // MC写入指令 “14”
                                        ,0,0, }); 
                request.AddRange(BitConverter.GetBytes(address.Address).Take(3));
                request.Add(address.Area.ToAreaCode());
                request.AddRange(BitConverter.GetBytes(len));
                request.AddRange(ShortArrayExtensions.ToBytes(data));

                if (TryWriteRaw(new ArraySegment<byte>(request.ToArray()), out Byte[] recv))
                {
                    // Write replies carry no data, so only the end code is kept.
                    return new CCLinkWriteResult(commResult: true, errCode:GetErrCode(recv), totalRecv:recv);
                }
                return new CCLinkWriteResult(commResult: false, errCode: -1, totalRecv: Array.Empty<Byte>());
            }
        }
        /// <summary>
        /// 异步写入数据
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="data">数据内容</param> 
        /// <returns>结果</returns>
        public async Task<CCLinkWriteResult> WriteDataAsync(CCLinkAddress address, Int16[] data)
        {
            return await Task.Run(() => WriteData(address, data)).ConfigureAwait(false);
        }

        /// <summary>
        /// 记录耗时条件日志
        /// </summary>
        /// <param name="msg">记录消息</param>
        /// <param name="timeCost">耗时</param>
        /// <param name="condition">达到耗时条件</param>
        private void LogTraceWhen(string msg, long timeCost, int condition = 5)
        {
            // The comparison is strict: a cost of exactly 5 ms with the default threshold is not
            // logged.
            if (timeCost > condition)
            {
                _logger.LogTrace($"{msg}:{timeCost}");
            }
        }

        #region dispose
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose stops the connection and the proxy, but unlike Close it raises no
                    // StatusChanged.
                    _simpleTcpClient.Close();
                    _ccLinkProxy?.Stop();
                }
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
