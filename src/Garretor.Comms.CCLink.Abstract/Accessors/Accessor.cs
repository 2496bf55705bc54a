/*
 * Sets up the CCLink client for one configuration and the signal and data accessors that share it.
 * When caching is enabled, the client is wrapped in MemoryCCLinkClient. Status changes from the
 * client are copied into Status, OpendSucceed and this object's own StatusChanged event. Opening
 * starts in the background, so the constructor returns while Status is still Connecting.
 */
using Garretor.Logging;
using Garretor.Recorders;
using Microsoft.Extensions.Logging;
using System;
using System.Text;
using Garretor.Comms.CCLink;

namespace Garretor.Comms.Accessors
{
    public class Accessor : CCLinkAccessorBase<CCLinkConfig>

    {
        readonly ICCLinkClient _ccLinkClient;
        readonly ILogger _logger;
        private bool disposedValue;

        public event EventHandler<CCLinkClientStatus> StatusChanged;

        public CCLinkClientStatus Status { get; private set; }

        public Accessor(CCLinkConfig config, Encoding encoding, IRecorder recorder, ILogger<Accessor> logger)
        {

            Check.NotNull(config, nameof(config));
            Check.NotNull(logger, nameof(logger));

            _logger = logger;
            Config = config;

            if (config.CacheConfig.Enable)
            {
                _ccLinkClient = new MemoryCCLinkClient(new CCLinkClient(config), config);
            }
            else
            {
                _ccLinkClient = new CCLinkClient(config);
            }

            SignalAccessor = new SignalAccessor(Config, _ccLinkClient, recorder, LoggerFactory.Instance.CreateLogger<SignalAccessor>());
            DataAccessor = new DataAccessor(Config, _ccLinkClient, recorder, LoggerFactory.Instance.CreateLogger<DataAccessor>(), encoding);

            Init();
            // The handler is attached before OpenAsync starts, so status changes raised during the
            // first open reach subscribers.
            _ccLinkClient.StatusChanged += (sender, e) =>
            {
                OpendSucceed = e == CCLinkClientStatus.Connected;
                Status = e;
                StatusChanged?.Invoke(this, e);
            };
            Status = CCLinkClientStatus.Connecting;
            // The constructor does not wait for this task. OpendSucceed gets the open result when
            // it finishes, and status events can also change it later.
            _ = _ccLinkClient.OpenAsync().ContinueWith(t => OpendSucceed = t.Result);



        }


        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    OpendSucceed = false;
                    this._ccLinkClient.Close();
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, so it never touches the client, which may already have been
        /// collected.
        /// </summary>
        ~Accessor()
        {
            Dispose(false);
        }

        /// <summary>
        /// The base is disposed first, then the client is closed and OpendSucceed is cleared.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
