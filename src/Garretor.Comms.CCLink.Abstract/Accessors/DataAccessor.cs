/*
 * Reads and writes 16-bit words through the shared CCLink client and converts strings to and from
 * word arrays with a configurable encoding. Word reads and writes call the client's async methods
 * directly. The string and reset async variants run their synchronous versions on the thread pool
 * instead. Every result passes through the base class's HandleReadResult or HandleWriteResult
 * together with the ifWriteAccessRecord flag.
 */
using Garretor.Comms.CCLink;
using Garretor.Recorders;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Garretor.Comms.Accessors
{
    class DataAccessor : ClassificationAccessor<short, CCLinkConfig, CCLinkResult>, IDataAccessor<CCLinkAddress, short>
    {
        private readonly Encoding _encoding;
        private readonly ICCLinkClient _ccLinkClient;
        public DataAccessor(CCLinkConfig config, ICCLinkClient ccLinkClient, IRecorder recorder, ILogger<DataAccessor> logger, Encoding encoding = null) : base(config, recorder, logger)
        {
            Check.NotNull(ccLinkClient, nameof(ccLinkClient));

            if (encoding == null)
            {
                // When no encoding is given, strings are treated as ASCII.
                encoding = Encoding.ASCII;
            }
            _encoding = encoding;
            _ccLinkClient = ccLinkClient;
        }

        public ExecuteResult<short> Read(CCLinkAddress address, bool ifWriteAccessRecord = true)
        {
            // Asks for one word; FirstOrDefault yields 0 when the result carries no data.
            var ret = this._ccLinkClient.ReadData(address, 1);

            return HandleReadResult(ret, address, ret.Data.FirstOrDefault(), ifWriteAccessRecord);
        }
        public async Task<ExecuteResult<short>> ReadAsync(CCLinkAddress address, bool ifWriteAccessRecord = true)
        {
            var result = await this._ccLinkClient.ReadDataAsync(address, 1);

            return HandleReadResult(result, address, result.Data.FirstOrDefault(), ifWriteAccessRecord);
        }

        public ExecuteResult Write(CCLinkAddress address, short value, bool ifWriteAccessRecord = true)
        {
            var ret = this._ccLinkClient.WriteData(address, new short[] { value });

            return HandleWriteResult(ret, address, value, ifWriteAccessRecord);
        }
        public async Task<ExecuteResult> WriteAsync(CCLinkAddress address, short value, bool ifWriteAccessRecord = true)
        {
            var result = await this._ccLinkClient.WriteDataAsync(address, new short[] { value });

            return HandleWriteResult(result, address, value, ifWriteAccessRecord);
        }

        public ExecuteResult<short[]> ReadArray(CCLinkAddress address, int count, bool ifWriteAccessRecord = true)
        {
            Check.RangeMin(nameof(count), count, 1);

            // The client takes the word count as a short, so count must fit in that range.
            var ret = this._ccLinkClient.ReadData(address, (short)count);

            return HandleReadResult(ret, address, ret.Data, ifWriteAccessRecord);
        }

        public async Task<ExecuteResult<short[]>> ReadArrayAsync(CCLinkAddress address, int count, bool ifWriteAccessRecord = true)
        {
            Check.RangeMin(nameof(count), count, 1);

            var result = await this._ccLinkClient.ReadDataAsync(address, (short)count);

            return HandleReadResult(result, address, result.Data, ifWriteAccessRecord);
        }
        public ExecuteResult WriteArray(CCLinkAddress address, ArraySegment<short> data, bool ifWriteAccessRecord = true)
        {
            // ToArray copies only the segment's own slice, so an offset segment writes just its
            // own elements.
            var ret = this._ccLinkClient.WriteData(address, data.ToArray());

            return HandleWriteResult(ret, address, data.ToArray(), ifWriteAccessRecord);
        }

        public async Task<ExecuteResult> WriteArrayAsync(CCLinkAddress address, ArraySegment<short> data, bool ifWriteAccessRecord = true)
        {
            var result = await this._ccLinkClient.WriteDataAsync(address, data.ToArray());

            return HandleWriteResult(result, address, data.ToArray(), ifWriteAccessRecord);
        }

        /// <summary>
        /// Reads count words and decodes them with the configured encoding, trimming trailing
        /// trimChar by default. On failure it returns the read's code with a null string.
        /// </summary>
        public ExecuteResult<string> ReadString(CCLinkAddress address, int count, bool isTrimEnd = true, char trimChar = ' ', bool ifWriteAccessRecord = true)
        {
            Check.RangeMin(nameof(count), count, 1);

            var cclinkRet = ReadArray(address, count, ifWriteAccessRecord);
            if (cclinkRet.Code == ExecuteCode.Succeed)
            {
                var str = cclinkRet.Result.GetString(encoding: _encoding, isTrimEnd: isTrimEnd, trimChar: trimChar);
                return new ExecuteResult<string>(ExecuteCode.Succeed, str);
            }
            else
            {
                return new ExecuteResult<string>(cclinkRet.Code, null);
            }
        }

        public async Task<ExecuteResult<string>> ReadStringAsync(CCLinkAddress address, int count, bool isTrimEnd = true, char trimChar = ' ', bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => this.ReadString(address, count, isTrimEnd, trimChar, ifWriteAccessRecord)).ConfigureAwait(false);
        }

        public ExecuteResult WriteString(CCLinkAddress address, string str, int? count = null, char paddingChar = ' ', bool ifWriteAccessRecord = true)
        {
            if (count != null)
            {
                // Each word holds two characters, so count words take at most count*2 characters;
                // for example, count 3 accepts up to 6, and a 7-character string throws.
                if (str.Length > count * 2)
                {
                    throw new Exception($"输入字符串长度为:{str.Length},超出了{nameof(count)}所限定的范围");
                }
                // Padding to exactly count*2 characters overwrites the whole area; for example,
                // "AB" with count 2 becomes "AB" followed by two spaces.
                str = str.PadRight(count.Value * 2, paddingChar);
            }

            var shorts = str.GetShorts(encoding: _encoding);
            return WriteArray(address, new ArraySegment<short>(shorts), ifWriteAccessRecord);
        }

        public async Task<ExecuteResult> WriteStringAsync(CCLinkAddress address, string str, int? count = null, char paddingChar = ' ', bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => this.WriteString(address, str, count, paddingChar, ifWriteAccessRecord)).ConfigureAwait(false);
        }



        #region Reset

        /// <summary>
        /// Fills count words with the same value and sends them in one write; for example, count 3
        /// and value 0 write [0,0,0].
        /// </summary>
        public override ExecuteResult Reset(CCLinkAddress address, int count, short value, bool ifWriteAccessRecord = true)
        {
            Check.RangeMin(nameof(count), count, 1);

            var shorts = new short[count];
            for (int i = 0; i < count; i++)
            {

                shorts[i] = value;

            }

            return WriteArray(address, new ArraySegment<short>(shorts), ifWriteAccessRecord);
        }

        // 异步方法
        public async override Task<ExecuteResult> ResetAsync(CCLinkAddress address, int count, short value, bool ifWriteAccessRecord = true)
        {
            return await Task.Run(() => Reset(address, count, value, ifWriteAccessRecord)).ConfigureAwait(false);
        }

        #endregion

    }
}
