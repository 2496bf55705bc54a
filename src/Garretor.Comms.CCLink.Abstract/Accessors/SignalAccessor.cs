/*
 * Reads and writes single bits in CCLink areas on top of a word-based client. Each write reads the
 * words that contain the bits, changes only the target bits and writes those words back. _cache
 * holds the last value requested for each bit address, and WriteBool and WriteBools use it to skip
 * writes that would not change anything. The Force variants update the cache but always write.
 * Writes are serialised by _syncWrite so that two read-modify-write cycles on this instance cannot
 * interleave, and RemoveCacheIfError drops cached bits after a failure so a retry reaches the PLC.
 */
using Garretor.Comms.CCLink;
using Garretor.Recorders;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace Garretor.Comms.Accessors
{
    class SignalAccessor : ClassificationAccessor<bool, CCLinkConfig, CCLinkResult>, ISignalAccessor<CCLinkAddress>
    {
        private readonly ICCLinkClient _ccLinkClient;
        private readonly object _syncWrite = new object();
        /// <summary>
        /// Maps each bit address to the last value written or requested. An entry is added on the
        /// first write and removed when that write's read or write fails.
        /// </summary>
        private readonly ConcurrentDictionary<CCLinkAddress, bool> _cache = new ConcurrentDictionary<CCLinkAddress, bool>();
        public SignalAccessor(CCLinkConfig config, ICCLinkClient ccLinkClient, IRecorder recorder, ILogger<SignalAccessor> logger) : base(config, recorder, logger)
        {
            Check.NotNull(ccLinkClient, nameof(ccLinkClient));

            _ccLinkClient = ccLinkClient;
        }


        public ExecuteResult<bool> ReadBool(CCLinkAddress address, bool ifWriteAccessRecord = true)
        {
            // Reads the word that starts at the address, and element 0 of its bit expansion is the
            // addressed bit. An error reports false.
            var ret = this._ccLinkClient.ReadData(address, 1);

            return HandleReadResult(ret, address, !ret.IsError() && ret.Data.ToBools()[0], ifWriteAccessRecord);
        }

        /// <summary>
        /// 异步读取
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public async Task<ExecuteResult<bool>> ReadBoolAsync(CCLinkAddress address, bool ifWriteAccessRecord = true)
        {
            var result = await this._ccLinkClient.ReadDataAsync(address, 1);

            return HandleReadResult(result, address, !result.IsError() && result.Data.ToBools()[0], ifWriteAccessRecord);
        }

        public ExecuteResult WriteBool(CCLinkAddress address, bool value, bool ifWriteAccessRecord = true)
        {
            lock (_syncWrite)
            {
                // TryAdd succeeds on the first write to an address. Otherwise, TryUpdate succeeds
                // only if the cached value is the opposite of value. For example, with true
                // cached, writing true returns success without contacting the PLC, while writing
                // false updates the cache and goes on.
                if (!_cache.TryAdd(address, value))
                {
                    if (!_cache.TryUpdate(address, value, !value))
                    {
                        return HandleWriteResult(new CCLinkWriteResult(true, 0, Array.Empty<byte>()), address, value, ifWriteAccessRecord);
                    }
                }

                // Reads the containing word first so that the other bits in it are written back
                // unchanged.
                var rRet = this._ccLinkClient.ReadData(address, 1);

                if (!rRet.IsError())
                {
                    var bs = rRet.Data.ToBools();
                    bs[0] = value;
                    var shorts = bs.ToShorts();
                    //回写
                    var ret = this._ccLinkClient.WriteData(address, shorts);
                    // A failed write removes the cached bit, so calling again with the same value
                    // is not mistaken for a no-op.
                    return HandleWriteResult(RemoveCacheIfError(ret, address, 1), address, value, ifWriteAccessRecord);
                }
                else
                {
                    return HandleWriteResult(RemoveCacheIfError(rRet, address, 1), address, value, ifWriteAccessRecord);
                }
            }

        }

        /// <summary>
        /// 异步写入
        /// </summary>
        /// <param name="address"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public async Task<ExecuteResult> WriteBoolAsync(CCLinkAddress address, bool value, bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => this.WriteBool(address, value, ifWriteAccessRecord)).ConfigureAwait(false);
        }

        #region Reset

        /// <summary>
        /// Builds count copies of value and goes through WriteBools, so the cache check and the
        /// W-area multiple-of-16 rule both apply.
        /// </summary>
        public override ExecuteResult Reset(CCLinkAddress address, int count, bool value, bool ifWriteAccessRecord = true)
        {
            Check.RangeMin(nameof(count), count, 1);

            var bools = new bool[count];
            // 创建区域并初始化
            for (int i = 0; i < bools.Length; i++)
            {

                bools[i] = value;

            }

            return WriteBools(address, bools, ifWriteAccessRecord);
        }

        // 异步方法
        public async override Task<ExecuteResult> ResetAsync(CCLinkAddress address, int count, bool value, bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => Reset(address, count, value, ifWriteAccessRecord)).ConfigureAwait(false);
        }

        #endregion
        public ExecuteResult<bool[]> ReadBools(CCLinkAddress address, int count, bool ifWriteAccessRecord = true)
        {
            Check.RangeMin(nameof(count), count, 1);

            // Rounds up to whole words; for example, count 20 reads 2 words (32 bits), and
            // Take(20) drops the extra 12. Count 16 reads exactly 1 word.
            short wordCount = (short)Math.Ceiling(count / 16f);
            var ret = this._ccLinkClient.ReadData(address, wordCount);

            // An error yields a null array rather than a partial one.
            return HandleReadResult(ret, address, ret.IsError() ? null : ret.Data?.ToBools().Take(count).ToArray(), ifWriteAccessRecord);

        }

        public async Task<ExecuteResult<bool[]>> ReadBoolsAsync(CCLinkAddress address, int count, bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => this.ReadBools(address, count, ifWriteAccessRecord)).ConfigureAwait(false);
        }

        public ExecuteResult WriteBools(CCLinkAddress address, bool[] values, bool ifWriteAccessRecord = true)
        {
            Check.NotNull(address, nameof(address));

            lock (_syncWrite)
            {
                // For example, 16 or 32 values are accepted in the W area and 10 throws; the check
                // runs before the cache is touched.
                if (address.Area == AreaType.W_Area && values.Length % 16 != 0)
                {
                    throw new Exception("W区批量写入布尔值时,布尔值的数量必须为16的整数倍");
                }


                var oldVal = new System.Collections.Generic.List<bool>();
                bool ifWriteCache = false;

                // Bit i maps to address.Address + i. For each bit, oldVal records the cached
                // value, or false if none, and a missing entry sets ifWriteCache so that new bits
                // always force a write.
                for (int i = 0; i < values.Length; i++)
                {

                    var bitAddress = new CCLinkAddress(address.Area, address.Address + i);
                    if (_cache.TryGetValue(bitAddress, out var cachedValue))
                    {
                        oldVal.Add(cachedValue);
                        // TryUpdate compares against !values[i], so the cache changes only when
                        // the new value differs from the cached one.
                        _cache.TryUpdate(bitAddress, values[i], !values[i]);
                    }
                    else
                    {
                        oldVal.Add(false);

                        _cache.TryAdd(bitAddress, values[i]);
                        ifWriteCache = true;
                    }
                }

                // 比较两个数组   
                if (values.SequenceEqual(oldVal) && !ifWriteCache)
                {
                    return HandleWriteResult(new CCLinkWriteResult(true, 0, Array.Empty<byte>()), address, values, ifWriteAccessRecord);
                }

                //先读取周边数据,然后修改所需要改变的位,然后写入
                short wordCount = (short)Math.Ceiling(values.Length / 16f);
                var rRet = this._ccLinkClient.ReadData(address, wordCount);
                if (!rRet.IsError())
                {
                    var valuesCache=rRet.Data.ToBools();
                    Array.Copy(values, valuesCache, values.Length);
                    var shortData = valuesCache.ToShorts();
                    //回写
                    var ret = this._ccLinkClient.WriteData(address, shortData);
                    // On failure, all values.Length cached bits are dropped, including bits that
                    // were cached before this call.
                    return HandleWriteResult(RemoveCacheIfError(ret, address, values.Length), address, values, ifWriteAccessRecord);
                }
                else
                {
                    return HandleWriteResult(RemoveCacheIfError(rRet, address, values.Length), address, values, ifWriteAccessRecord);

                }
            }

        }

        public async Task<ExecuteResult> WriteBoolsAsync(CCLinkAddress address, bool[] values, bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => this.WriteBools(address, values, ifWriteAccessRecord)).ConfigureAwait(false);
        }


        /// <summary>
        /// Like WriteBool, except that the cache is updated and the PLC is read and written even
        /// when the value is unchanged.
        /// </summary>
        public ExecuteResult WriteBoolForce(CCLinkAddress address, bool value, bool ifWriteAccessRecord = true)
        {
            lock (_syncWrite)
            {
                if (!_cache.TryAdd(address, value))
                {
                    _cache.TryUpdate(address, value, !value);
                }

                var rRet = this._ccLinkClient.ReadData(address, 1);

                if (!rRet.IsError())
                {
                    var bs = rRet.Data.ToBools();
                    bs[0] = value;
                    var shorts = bs.ToShorts();
                    //回写
                    var ret = this._ccLinkClient.WriteData(address, shorts);
                    return HandleWriteResult(RemoveCacheIfError(ret, address, 1), address, value, ifWriteAccessRecord);
                }
                else
                {
                    return HandleWriteResult(RemoveCacheIfError(rRet, address, 1), address, value, ifWriteAccessRecord);
                }
            }

        }
        /// <summary>
        /// Like WriteBools, with the same W-area rule and cache update, but it always does the
        /// read-modify-write, whatever is cached.
        /// </summary>
        public ExecuteResult WriteBoolsForce(CCLinkAddress address, bool[] values, bool ifWriteAccessRecord = true)
        {
            Check.NotNull(address, nameof(address));

            lock (_syncWrite)
            {
                if (address.Area == AreaType.W_Area && values.Length % 16 != 0)
                {
                    throw new Exception("W区批量写入布尔值时,布尔值的数量必须为16的整数倍");
                }


                var oldVal = new System.Collections.Generic.List<bool>();
                bool ifWriteCache = false;

                for (int i = 0; i < values.Length; i++)
                {

                    var bitAddress = new CCLinkAddress(address.Area, address.Address + i);
                    if (_cache.TryGetValue(bitAddress, out var cachedValue))
                    {
                        oldVal.Add(cachedValue);
                        _cache.TryUpdate(bitAddress, values[i], !values[i]);
                    }
                    else
                    {
                        oldVal.Add(false);

                        _cache.TryAdd(bitAddress, values[i]);
                        ifWriteCache = true;
                    }
                }

                //先读取周边数据,然后修改所需要改变的位,然后写入
                short wordCount = (short)Math.Ceiling(values.Length / 16f);
                var rRet = this._ccLinkClient.ReadData(address, wordCount);
                if (!rRet.IsError())
                {
                    var valuesCache = rRet.Data.ToBools();
                    Array.Copy(values, valuesCache, values.Length);
                    var shortData = valuesCache.ToShorts();
                    //回写
                    var ret = this._ccLinkClient.WriteData(address, shortData);
                    return HandleWriteResult(RemoveCacheIfError(ret, address, values.Length), address, values, ifWriteAccessRecord);
                }
                else
                {
                    return HandleWriteResult(RemoveCacheIfError(rRet, address, values.Length), address, values, ifWriteAccessRecord);
                }
            }

        }

        /// <summary>
        /// 读取或写入失败时移除这些地址的缓存值,使相同值的重试再次写入
        /// </summary>
        /// <param name="result">通讯结果</param>
        /// <param name="address">起始地址</param>
        /// <param name="count">位的数量</param>
        /// <returns>原通讯结果</returns>
        private CCLinkResult RemoveCacheIfError(CCLinkResult result, CCLinkAddress address, int count)
        {
            // A read failure during a write also clears the cache, because the write never
            // happened.
            if (result.IsError())
            {
                for (int i = 0; i < count; i++)
                {
                    _cache.TryRemove(new CCLinkAddress(address.Area, address.Address + i), out _);
                }
            }
            return result;
        }

        public async Task<ExecuteResult> WriteBoolForceAsync(CCLinkAddress address, bool value, bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => this.WriteBoolForce(address, value, ifWriteAccessRecord)).ConfigureAwait(false);
        }
        public async Task<ExecuteResult> WriteBoolsForceAsync(CCLinkAddress address, bool[] values, bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => this.WriteBoolsForce(address, values, ifWriteAccessRecord)).ConfigureAwait(false);
        }
    }
}
