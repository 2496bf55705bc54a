/*
 * Keeps one TCP connection to the PLC open and reconnects in the background when it drops. Open
 * marks the client as open and makes a first attempt through Connect. A connect timeout, a failed
 * write, or a read that fails or returns zero bytes clears _isConnected, raises
 * ConnectStatus(false) and starts ReConnectAsync. That loop calls Connect every ReconnectInterval
 * until it connects or Close clears IsOpen. While the client is closed or disconnected, WriteData
 * and ReadData return false or 0 instead of throwing, and _sync guards the reconnect flag and
 * Close.
 */
using Garretor;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Comms.CCLink
{
    class SimpleTcpClient : IDisposable
    {
        private readonly CCLinkConfig _config;
        private readonly ILogger _logger;
        /// <summary>
        /// Replaced with a new instance on every connect attempt, so a failed socket is never
        /// reused.
        /// </summary>
        private TcpClient _tcpClient;
        private bool disposedValue;

        /// <summary>
        /// Raised with true after each successful connect, and with false when a read or write
        /// finds the link broken.
        /// </summary>
        public event EventHandler<bool> ConnectStatus;

        private readonly object _sync = new object();

        /// <summary>
        /// Set true only after a successful Connect and false after an I/O failure; the reconnect
        /// loop keeps running while it is false.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// Set under _sync so that at most one reconnect loop runs at a time; the loop clears it
        /// when it ends.
        /// </summary>
        private bool _isReConnecting = false;


        public SimpleTcpClient(CCLinkConfig config, ILogger<SimpleTcpClient> logger)
        {
            Check.NotNull(config, nameof(config));
            Check.NotNull(logger, nameof(logger));

            _config = config;
            _logger = logger;
        }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            // IsOpen is set before connecting so that the reconnect loop, which requires IsOpen,
            // can still run after a failed first attempt.
            if (!IsOpen)
            {
                this.IsOpen = true;
                this.Connect();
            }
        }
        private void Connect()
        {
            _tcpClient = new TcpClient();
            try
            {
                // Timeouts are in milliseconds, so 10000 is ten seconds; NoDelay sends small PLC
                // frames without batching.
                _tcpClient.ReceiveTimeout = 10000;
                _tcpClient.SendTimeout = 10000;
                _tcpClient.NoDelay = true;
                _logger.LogInformation("尝试PLC连接.");
                _tcpClient.Connect(_config.IP, _config.Port);

                _logger.LogInformation("成功PLC连接.");

                _isConnected = true;
                ConnectStatus?.Invoke(this, true);
            }
            catch (SocketException se)
            {

                // A timeout does not throw; it hands the retrying over to the background loop.
                if (se.SocketErrorCode == SocketError.TimedOut)
                {
                    _logger.LogInformation($"连接PLC失败。{_config.IP}:{_config.Port}");

                    ReConnectAsync();
                }
                else if (IsOpen && !_isReConnecting)
                {
                    // Other socket errors are rethrown only outside a reconnect loop. Inside the
                    // loop they are swallowed, so the loop sleeps and tries again.
                    _logger.LogError(se, nameof(Connect));
                    throw se;
                }
            }
        }

        async Task ReConnectAsync()
        {
            await Task.Run(() =>
            {
                // If a loop is already running, the second caller returns at once instead of
                // starting a parallel loop.
                lock (_sync)
                {
                    if (!_isReConnecting)
                    {
                        _isReConnecting = true;
                    }
                    else
                    {
                        return;
                    }
                }


                // With reconnect disabled, the flag is cleared and no further attempt is made
                // until the next call that triggers a reconnect.
                if (_config.EnableReconnect)
                {

                    // Stops either when a Connect succeeds or when Close sets IsOpen to false; a
                    // Close only takes effect after the current attempt and sleep finish.
                    while (IsOpen && !_isConnected)
                    {
                        this.Connect();
                        if (!_isConnected)
                        {
                            Thread.Sleep(_config.ReconnectInterval);
                        }
                    }
                }

                _isReConnecting = false;
            }).ConfigureAwait(false);
    }
        public void Close()
        {
            // Clearing IsOpen under the same lock stops any reconnect loop from continuing once
            // its current iteration ends.
            lock (_sync)
            {
                this.IsOpen = false;
                _tcpClient?.Close();
            }
        }
        /// <summary>
        /// Returns true only when the bytes reached the stream; when disconnected, it triggers a
        /// reconnect and drops the data rather than queueing it.
        /// </summary>
        public bool WriteData(byte[] data, int offset, int count, CancellationToken cancellationToken = default)
        {
            if (!this.IsOpen)
            {
                return false;
            }

            if (!_isConnected)
            {
                ReConnectAsync();
                return false;
            }

            try
            {
                _tcpClient.GetStream().Write(data, offset, count);
                return true;
            }
            catch (Exception ex)
            {
                _isConnected = false;

                ConnectStatus?.Invoke(this, false);
                ReConnectAsync();
                _logger.LogError(ex, nameof(WriteData));
                return false;
            }
        }
        public int ReadData(byte[] buffer, CancellationToken cancellationToken = default)
        {
            if (!this.IsOpen)
            {
                return 0;
            }
            if (!_isConnected)
            {

                ReConnectAsync();

                return 0;
            }
            try
            {
                // A read of zero bytes means the peer closed the connection, so it is handled like
                // a failure and 0 is returned.
                var len = _tcpClient.GetStream().Read(buffer, 0, buffer.Length);
                if (len == 0)
                {
                    _isConnected = false;
                    ConnectStatus?.Invoke(this, false);
                    ReConnectAsync();

                    return len;
                }
                return len;
            }
            catch (Exception ex)
            {
                _isConnected = false;
                ConnectStatus?.Invoke(this, false);

                ReConnectAsync();
                _logger.LogError(ex, nameof(ReadData));

                return 0;
            }
        }

        /// <summary>
        /// Logs only when timeCost is strictly greater than condition; with the default of 5, a
        /// cost of 6 is logged and a cost of 5 is not.
        /// </summary>
        void LogTraceWhen(string msg, long timeCost, int condition = 5)
        {
            if (timeCost > condition)
            {
                _logger?.LogTrace($"{msg}:{timeCost}");
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Dispose closes first, which stops reconnecting, and then releases the socket; a second
        /// call does nothing because of disposedValue.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.Close();

                    _tcpClient?.Dispose();
                }
                disposedValue = true;
            }
        }

        void IDisposable.Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
