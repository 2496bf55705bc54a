using Garretor.Comms.Accessors;
using Garretor.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Comms.CCLink
{
    /// <summary>
    /// 基于内存缓存的CCLink客户端
    /// </summary>
    internal class MemoryCCLinkClient : ICCLinkClient, IMemoryCacheSyncService
    {
        /// <summary>
        /// 内层通讯客户端
        /// </summary>
        private readonly ICCLinkClient _innerClient;

        /// <summary>
        /// 配置信息
        /// </summary>
        private readonly CCLinkConfig _config;
        /// <summary>
        /// 同步任务
        /// </summary>
        private Task _syncTask;

        /// <summary>
        /// 当前的客户端状态
        /// </summary>
        public CCLinkClientStatus Status { get; private set; }

        /// <summary>
        /// 同步令牌
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// 状态改变事件
        /// </summary>
        public event EventHandler<CCLinkClientStatus> StatusChanged;

        /// <summary>
        /// 本地缓冲区
        /// </summary>
        private readonly List<Int16[]> _localBuffer=new List<short[]>();
        /// <summary>
        /// 同步锁块
        /// </summary>
        private readonly List<object> _syncLocks=new List<object>();


        private readonly ILogger _logger;

        /// <summary>
        /// 初始化对象
        /// </summary>
        /// <param name="innerClient">底层的CClink客户端</param>
        /// <param name="config">配置信息</param>
        public MemoryCCLinkClient(ICCLinkClient innerClient, CCLinkConfig config)
        {
            _innerClient = innerClient;
            _config = config;
            _logger = LoggerFactory.Instance.CreateLogger<MemoryCCLinkClient>();
            // Status is only mirrored from the inner client; this class never sets it on its own.
            _innerClient.StatusChanged += (sender, e) =>
            {
                Status = e;
                StatusChanged?.Invoke(this, e);
            };
        }
        /// <summary>
        /// 关闭客户端
        /// </summary>
        public void Close()
        {
            // The sync loop is stopped and awaited before the inner client closes, so no pass runs
            // against a closed connection.
            Stop();
            _innerClient.Close();
        }

        /// <summary>
        /// 同步打开
        /// </summary>
        /// <returns>是否成功</returns>
        [Obsolete("请使用OpenAsync")]
        public bool Open()
        {
            if(_innerClient.Open())
            {
                Start();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 异步打开
        /// </summary>
        /// <returns>是否成功</returns>
        public async Task<bool> OpenAsync()
        {
            if(await _innerClient.OpenAsync())
            {
                Start();
                return true;
            }
            Start(); //首次连接失败时内层客户端会重连,缓存同步也要运行
            return false;
        }

        /// <summary>
        /// 从缓存配置中查找相关的配置信息
        /// </summary>
        /// <param name="address">地址</param>
        /// <returns>获取的索引位置</returns>
        private int FindIndex(CCLinkAddress address)
        {
            // A block matches when the start address lies in [block start, block start + Count).
            // The first match wins, and the request length is not checked against the block end.
            return _config.CacheConfig.CacheBlocks.FindIndex(block => block.Address.Area == address.Area
                                                                && block.Address.Address <= address.Address
                                                                && !(block.Address.Address + block.Count <= address.Address));
        }

        /// <summary>
        /// 从缓冲区读取信息
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="count">长度</param>
        /// <returns>读取结果</returns>
        public CCLinkReadResult ReadData(CCLinkAddress address, Int16 count)
        {
            var blockIndex = FindIndex(address);
            if (blockIndex == -1) return _innerClient.ReadData( address, count);//无法匹配的缓存则直接读取
            // The per-block lock means a read never sees a block half-updated by the sync loop.
            lock (_syncLocks[blockIndex]) {

                var localBuffer = _localBuffer[blockIndex];
                var cacheBlockConfig = _config.CacheConfig.CacheBlocks[blockIndex];
                if (address.Area == AreaType.WY) 
                {                            
                    // WY addresses are bit numbers packed 16 per word. Example: block at bit 0,
                    // address 35 → word 2, bit offset 3. An extra word is taken when offset > 0 so
                    // that bits crossing a word edge are present.
                    var blockAddress = address.Address / 16;
                    var offset = address.Address % 16;
                    var blockOffset = blockAddress - cacheBlockConfig.Address.Address / 16;
                    short[] shortBits;
                    if (offset > 0)
                    {
                        shortBits = localBuffer.Skip(blockOffset).Take(count+1).ToArray();
                    }
                    else
                    {
                        shortBits = localBuffer.Skip(blockOffset).Take(count).ToArray();
                    }
                    var bools = shortBits.ToBools();
                    bools = bools.Skip(offset).Take(count * 16).ToArray();
                    // Served from the cache with values from the last sync pass: always success,
                    // code 0, and no raw response.
                    return new CCLinkReadResult(true, 0, Array.Empty<Byte>(), bools.ToShorts());


                }
                // If the range runs past the block end, Take returns only the words available.
                return new CCLinkReadResult(true,0, Array.Empty<Byte>(),localBuffer.Skip(address.Address - cacheBlockConfig.Address.Address).Take(count).ToArray());
            }
        }
        /// <summary>
        /// 异步读取数据
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="count">读取数量</param>
        /// <returns>结果</returns>
        public async Task<CCLinkReadResult> ReadDataAsync(CCLinkAddress address, short count)
        {
            return await Task.Run(() => ReadData(address, count)).ConfigureAwait(false);
        }

        /// <summary>
        /// 写入数据到缓冲区
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="data">数据内容</param>
        /// <returns>写入结果</returns>
        public CCLinkWriteResult WriteData(CCLinkAddress address, Int16[] data)
        {
            var blockIndex = FindIndex(address);
            if (blockIndex == -1) return _innerClient.WriteData(address, data);
            // Writes touch only the cache. The device gets them on the next sync pass, and only
            // for Write-type blocks; on a Read-type block the next pass overwrites them.
            lock (_syncLocks[blockIndex])
            {
                var localBuffer = _localBuffer[blockIndex];
                var cacheBlockConfig = _config.CacheConfig.CacheBlocks[blockIndex];
                if (address.Area == AreaType.WY)
                {
                    var blockAddress = address.Address / 16;
                    var offset = address.Address % 16;
                    var blockOffset = blockAddress - cacheBlockConfig.Address.Address / 16;
                    short[] shortBits;
                    if (offset > 0)
                    {
                        // The data bits are laid over the existing bits from offset onward, so
                        // neighbouring bits in the first and last words keep their values.
                        shortBits = localBuffer.Skip(blockOffset).Take(data.Length+1).ToArray();
                        var bools= shortBits.ToBools();
                        var dataBools = data.ToBools();
                        for (int i = 0; i < dataBools.Length; i++)
                        {
                            bools[offset + i] = dataBools[i];
                        }
                        shortBits=bools.ToShorts();

                    }
                    else {
                        shortBits=data;
                    }
                    Array.Copy(shortBits, 0, localBuffer, blockOffset, shortBits.Length);
                }
                else
                {
                    // Array.Copy throws if the range runs past the block buffer.
                    Array.Copy(data, 0, localBuffer, address.Address - cacheBlockConfig.Address.Address, data.Length);
                }
                return new CCLinkWriteResult(true, 0, Array.Empty<Byte>());
            }
        }
        /// <summary>
        /// 异步写入数据
        /// </summary>
        /// <param name="address">起始地址</param>
        /// <param name="data">数据内容</param>
        /// <returns>写入结果</returns>
        public async Task<CCLinkWriteResult> WriteDataAsync(CCLinkAddress address, Int16[] data)
        {
            return await Task.Run(() => WriteData(address, data)).ConfigureAwait(false);
        }
        /// <summary>
        /// 启动同步任务
        /// </summary>
        public void Start()
        {
            // Buffers start zeroed, so reads return 0 until the first successful sync pass.
            _localBuffer.Clear();
            // WZ blocks take Count as words; other areas take Count as bits, 16 per word. Example:
            // Count 160 → 10 words, Count 20 → 1 word.
            _localBuffer.AddRange(_config.CacheConfig.CacheBlocks.Select(block => new Int16[block.Address.Area==AreaType.WZ?block.Count:block.Count / 16])); //bit块
            _syncLocks.Clear();
            _syncLocks.AddRange(_config.CacheConfig.CacheBlocks.Select(block => new object()));
            _cts = new CancellationTokenSource();
            _syncTask = Task.Run(() =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    for (int i = 0; i < _config.CacheConfig.CacheBlocks.Length; i++)
                    {
                        // Each block is exchanged under its own lock, so client calls wait only
                        // for that block.
                        lock (_syncLocks[i])
                        {
                            CCLinkResult result = null;
                            try
                            {
                                var syncConfig = _config.CacheConfig.CacheBlocks[i];
                                if (syncConfig.CacheBlockType == CacheBlockType.Read)
                                {
                                    var readResult = _innerClient.ReadData(syncConfig.Address, (Int16)_localBuffer[i].Length);
                                    result = readResult;
                                    // Only code 0 refreshes the cache. On transport failure (code
                                    // -1) or a device error, the previous values stay.
                                    if (readResult.ErrCode == 0)
                                    {
                                        Array.Copy(readResult.Data, _localBuffer[i], _localBuffer[i].Length);
                                    }
                                    else
                                    {
                                        _logger.LogWarning(new CCLinkReadResult(false, readResult.ErrCode, readResult.TotalRecv, readResult.Data).Exception.Message);
                                    }
                                }
                                else
                                {
                                    // Write blocks push the whole buffer every pass, whether or
                                    // not it changed.
                                    var writeResult = _innerClient.WriteData(syncConfig.Address, _localBuffer[i]);
                                    result = writeResult;
                                    if (writeResult.ErrCode != 0)
                                    {
                                        _logger.LogWarning(new CCLinkWriteResult(false, writeResult.ErrCode, writeResult.TotalRecv).Exception.Message);
                                    }
                                  
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, $"PLC.CCLink同步数据异常,i:{i},bufferLength:{_localBuffer[i].Length},result:{result?.ToJson()}");
                            }

                        }
                    }
                    _logger.LogTrace($"PLC.CCLink同步数据完成,用时:{sw.ElapsedMilliseconds}");
                    Thread.Sleep(5);
                }
            });
        }

        /// <summary>
        /// 停止缓存同步
        /// </summary>
        public void Stop()
        {
            // Waits for the current pass to finish before clearing the lists the loop indexes.
            _cts?.Cancel();
            _syncTask?.Wait();
            _localBuffer.Clear();
            _syncLocks.Clear();
        }
    }
}
