using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// CCLink 转发服务
    /// </summary>
    internal class CCLinkProxy : IDisposable
    {
        private readonly CCLinkConfig _config;
        private readonly CCLinkClient _ccLinkClient;
        private readonly ILogger _logger;
        /// <summary>
        /// 是否释放
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// TCP 监听器
        /// </summary>
        private TcpListener _tcpListener;

        /// <summary>
        /// 同步锁
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// 是否已经启动
        /// </summary>
        private bool _isStarted = false;

        /// <summary>
        /// 缓存区长度
        /// </summary>
        private int _bufferLength = 4096;

        /// <summary>
        /// 缓冲区
        /// </summary>
        private ConcurrentDictionary<TcpClient, Byte[]> _buffers = new ConcurrentDictionary<TcpClient, byte[]>();
        /// <summary>
        /// 初始化类对象
        /// </summary>
        public CCLinkProxy(CCLinkConfig config, CCLinkClient ccLinkClient, ILogger<CCLinkProxy> logger)
        {
            Check.NotNull(config, nameof(config));
            Check.NotNull(ccLinkClient, nameof(ccLinkClient));
            Check.NotNull(logger, nameof(logger));

            _config = config;
            _ccLinkClient = ccLinkClient;
            _logger= logger;
        }

        /// <summary>
        /// 启动
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                // A second Start throws. If the listener fails to start, the error is only logged
                // and _isStarted stays false.
                if (_isStarted) throw new Exception("无法多次启动监听");
                _tcpListener = new TcpListener(IPAddress.Parse(_config.ProxyServiceConfig.ListenIP), _config.ProxyServiceConfig.Port);
                try
                {
                    _tcpListener.Start();
                    _isStarted = true;

                    // Not awaited: the accept loop runs in the background and Start returns at
                    // once.
                    AcceptJobAsync();
                }
                catch (Exception ex)
                {
                   _logger.LogError(ex,nameof(Start));
                }
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                _isStarted = false;
                // Stopping the listener makes the blocking AcceptTcpClient throw, which ends the
                // accept loop.
                _tcpListener?.Stop();
                foreach(var tcpClient in _buffers.Keys)
                {
                    // Only clients still present are closed here; a handler that has finished has
                    // already removed its own client.
                    if (_buffers.TryRemove(tcpClient, out var buffer))
                    {
                        tcpClient.Close();
                    }
                }
            }
        }

        private async Task AcceptJobAsync()
        {
            await Task.Run(() =>
            {
                while (_isStarted)
                {
                    try
                    {
                        Debug.WriteLine("AcceptJob start.");
                        var tcpClient = _tcpListener.AcceptTcpClient();
                        // Not awaited, so connections are served concurrently; the device exchange
                        // itself is serialised by CCLinkClient.TryWriteRaw.
                        HandleNewTcpClientAsync(tcpClient);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
            }).ConfigureAwait(false);
        }

        private async Task HandleNewTcpClientAsync(TcpClient tcpClient)
        {
            try
            {
                tcpClient.NoDelay = true;
                while (_isStarted)
                {
                    var buffer = _buffers.GetOrAdd(tcpClient, key => new Byte[_bufferLength]);
                    // Reads the 9-byte head up to and including the length field. Fewer bytes
                    // means the peer closed.
                    int readCnt = await tcpClient.GetStream().ReadAtLeastAsync(new Memory<byte>(buffer, 0, 9), 9, false);
                    if (readCnt < 9)
                    {
                        break;
                    }
                    //按3E帧头中的请求数据长度读取完整的一帧
                    readCnt += BitConverter.ToUInt16(buffer, 7);
                    await tcpClient.GetStream().ReadExactlyAsync(buffer, 9, readCnt - 9);
                    // The frame is forwarded unchanged and the device reply is returned as is. A
                    // failed exchange drops this connection.
                    if (_ccLinkClient.TryWriteRaw(new ArraySegment<byte>(buffer, 0, readCnt), out Byte[] recv))
                    {
                        tcpClient.GetStream().Write(recv, 0, recv.Length);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The buffer is removed even after an error so none is kept for a closed client.
                _buffers.TryRemove(tcpClient, out var buffer);
                tcpClient.Close();
            }
        }


        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Stop();
                }
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
