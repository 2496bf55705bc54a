using Garretor;
using Garretor.Comms.Accessors;
using Garretor.Comms.CCLink;
using Garretor.Recorders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PlcStandIn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Garretor.Comms.CCLink.Tests
{
    public class AccessorTests : IDisposable
    {
        private readonly McPlcStandIn _plc = new McPlcStandIn();
        private readonly ListRecorder _recorder = new ListRecorder();
        private readonly List<Accessor> _accessors = new List<Accessor>();

        public AccessorTests()
        {
            // Port 0 picks a free port; _plc.Port then holds the one chosen.
            _plc.Start(0);
        }

        public void Dispose()
        {
            // Accessors are closed before the PLC stops.
            _accessors.ForEach(a => a.Dispose());
            _plc.Stop();
        }

        private Accessor Open(CCLinkConfig config = null)
        {
            config = config ?? new CCLinkConfig();
            config.IP = "127.0.0.1";
            config.Port = _plc.Port;
            var accessor = new Accessor(config, Encoding.ASCII, _recorder, NullLogger<Accessor>.Instance);
            _accessors.Add(accessor);
            // Connecting runs in the background, so wait up to 10 s for Connected.
            Assert.True(WaitFor(() => accessor.Status == CCLinkClientStatus.Connected));
            return accessor;
        }

        /// <summary>
        /// Polls every 20 ms for up to 10 s. It returns false on timeout instead of throwing, so
        /// callers assert the result.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        private static CCLinkAddress W(int address) => new CCLinkAddress(AreaType.WZ, address);

        private static CCLinkAddress B(int address) => new CCLinkAddress(AreaType.WY, address);

        [Fact]
        public void ConnectsReportsStatusAndCloses()
        {
            // Concurrent because the status can change on the background opening thread.
            var seen = new System.Collections.Concurrent.ConcurrentQueue<CCLinkClientStatus>();
            var accessor = new Accessor(new CCLinkConfig { IP = "127.0.0.1", Port = _plc.Port }, Encoding.ASCII, _recorder, NullLogger<Accessor>.Instance);
            accessor.StatusChanged += (sender, e) => seen.Enqueue(e);
            // Accessor opens in the background, so it may already be Connected here.
            Assert.Contains(accessor.Status, new[] { CCLinkClientStatus.Connecting, CCLinkClientStatus.Connected });
            Assert.True(WaitFor(() => accessor.Status == CCLinkClientStatus.Connected && accessor.OpendSucceed));

            accessor.Dispose();

            Assert.Equal(CCLinkClientStatus.Closed, accessor.Status);
            Assert.Contains(CCLinkClientStatus.Closed, seen);
            // OpendSucceed is not checked here: Accessor's OpenAsync continuation may set it after Dispose.
            Assert.Equal(ExecuteCode.Failed, accessor.DataAccessor.Read(W(0)).Code);
        }

        [Fact]
        public async Task WordReadsBackOnEveryWordArea()
        {
            var data = Open().DataAccessor;
            short value = -1234;
            foreach (var area in new[] { AreaType.WZ, AreaType.WX, AreaType.ZZ, AreaType.WW, AreaType.WZBit, AreaType.WXBit })
            {
                // Each area gets its own address and value, and the word just below must stay 0,
                // so a write touches only one word.
                var address = new CCLinkAddress(area, 100 + (int)area);
                Assert.Equal(ExecuteCode.Succeed, data.Write(address, value).Code);
                Assert.Equal(value, data.Read(address).Result);
                Assert.Equal(0, data.Read(new CCLinkAddress(area, 99 + (int)area)).Result);
                value++;
            }
            Assert.Equal(ExecuteCode.Succeed, (await data.WriteAsync(W(7), 77)).Code);
            Assert.Equal(77, (await data.ReadAsync(W(7))).Result);
        }

        [Fact]
        public async Task ArrayOverSeveralFramesRoundTrips()
        {
            var data = Open().DataAccessor;
            // 2000 words need several frames; i*7-5000 stays between -5000 and 8993, inside short.
            var values = Enumerable.Range(0, 2000).Select(i => (short)(i * 7 - 5000)).ToArray();

            Assert.Equal(ExecuteCode.Succeed, data.WriteArray(W(10), new ArraySegment<short>(values)).Code);

            Assert.Equal(values, data.ReadArray(W(10), values.Length).Result);
            // W(970) is 960 words past the array start at W(10).
            Assert.Equal(values[960], data.Read(W(970)).Result);
            Assert.Equal(values.Skip(5).Take(3), (await data.ReadArrayAsync(W(15), 3)).Result);
            Assert.Equal(ExecuteCode.Succeed, (await data.WriteArrayAsync(W(5000), new ArraySegment<short>(values, 0, 2))).Code);
            Assert.Equal(values.Take(2), data.ReadArray(W(5000), 2).Result);
        }

        [Fact]
        public async Task StringsArePackedPaddedAndTrimmed()
        {
            var data = Open().DataAccessor;

            Assert.Equal(ExecuteCode.Succeed, data.WriteString(W(200), "ABC", 3).Code);

            // ASCII, two chars per word with the first in the low byte, padded with spaces to 6
            // bytes: "AB" becomes 0x4241, "C " 0x2043, "  " 0x2020.
            Assert.Equal(new short[] { 0x4241, 0x2043, 0x2020 }, data.ReadArray(W(200), 3).Result);
            Assert.Equal("ABC", data.ReadString(W(200), 3).Result);
            Assert.Equal("ABC   ", data.ReadString(W(200), 3, isTrimEnd: false).Result);
            // Three words hold at most 6 chars, so a 7-char string throws instead of being cut.
            Assert.Throws<Exception>(() => data.WriteString(W(200), "ABCDEFG", 3));
            Assert.Equal(ExecuteCode.Succeed, (await data.WriteStringAsync(W(300), "xy**", 3, '*')).Code);
            Assert.Equal("xy", (await data.ReadStringAsync(W(300), 3, trimChar: '*')).Result);
        }

        [Fact]
        public async Task ResetFillsTheRange()
        {
            var accessor = Open();

            Assert.Equal(ExecuteCode.Succeed, accessor.DataAccessor.Reset(W(400), 1000, 9).Code);
            Assert.Equal(ExecuteCode.Succeed, (await accessor.SignalAccessor.ResetAsync(B(35), 20, true)).Code);

            Assert.All(accessor.DataAccessor.ReadArray(W(400), 1000).Result, v => Assert.Equal(9, v));
            // W(1400) is the first word after the 1000 filled from W(400).
            Assert.Equal(0, accessor.DataAccessor.Read(W(1400)).Result);
            Assert.Equal(Enumerable.Repeat(true, 20), accessor.SignalAccessor.ReadBools(B(35), 20).Result);
            // Bits 34 and 55 border the 20 bits set from 35.
            Assert.False(accessor.SignalAccessor.ReadBool(B(34)).Result);
            Assert.False(accessor.SignalAccessor.ReadBool(B(55)).Result);
        }

        [Fact]
        public async Task BitsKeepNeighboursAndSkipUnchangedWrites()
        {
            var accessor = Open();
            var bits = accessor.SignalAccessor;
            var data = accessor.DataAccessor;
            // 0b1010 sets bits 33 and 35. After writing true to 32 and 1,0,1 to 34..36 the word is
            // 0b10111, which is the six bools checked below.
            data.Write(B(32), 0b1010);

            Assert.Equal(ExecuteCode.Succeed, bits.WriteBool(B(32), true).Code);
            Assert.Equal(0b1011, data.Read(B(32)).Result);
            Assert.True(bits.ReadBool(B(33)).Result);
            Assert.Equal(ExecuteCode.Succeed, (await bits.WriteBoolsAsync(B(34), new[] { true, false, true })).Code);
            Assert.Equal(new[] { true, true, true, false, true, false }, (await bits.ReadBoolsAsync(B(32), 6)).Result);

            // 值未改变时不再写入,强制写入总是写入
            data.Write(B(32), 0);
            // The accessor still believes bit 32 is true after the raw write of 0, so this write
            // is skipped and the PLC word stays 0.
            Assert.Equal(ExecuteCode.Succeed, (await bits.WriteBoolAsync(B(32), true)).Code);
            Assert.False(bits.ReadBool(B(32)).Result);
            bits.WriteBools(B(34), new[] { true, false, true });
            Assert.False(bits.ReadBool(B(34)).Result);
            Assert.Equal(ExecuteCode.Succeed, (await bits.WriteBoolForceAsync(B(32), true)).Code);
            Assert.True((await bits.ReadBoolAsync(B(32))).Result);
            Assert.Equal(ExecuteCode.Succeed, bits.WriteBoolsForce(B(34), new[] { true, false, true }).Code);
            // Forced writes land even though the cached values already match: bit 32 plus bits 34
            // and 36 give 0b10101.
            Assert.Equal(0b10101, data.Read(B(32)).Result);

            var wArea = new CCLinkAddress(AreaType.W_Area, 0);
            Assert.Throws<Exception>(() => bits.WriteBools(wArea, new bool[3]));
            Assert.Throws<Exception>(() => bits.WriteBoolsForce(wArea, new bool[17]));
            // W_Area bool writes need exactly 16 values; all true reads back as the word -1.
            Assert.Equal(ExecuteCode.Succeed, bits.WriteBools(wArea, Enumerable.Repeat(true, 16).ToArray()).Code);
            Assert.Equal(-1, data.Read(W(0)).Result);
        }

        [Fact]
        public void ErrorEndCodeFailsAndIsLogged()
        {
            var log = new ListLoggerFactory();
            var previous = Garretor.Logging.LoggerFactory.Instance;
            Garretor.Logging.LoggerFactory.Instance = log;
            Accessor accessor;
            try
            {
                accessor = Open();
            }
            finally
            {
                // The lines are still collected after the global factory is restored, so the
                // accessor keeps the loggers it got while opening.
                Garretor.Logging.LoggerFactory.Instance = previous;
            }

            var outside = W(McPlcStandIn.DeviceSize);
            Assert.Equal(ExecuteCode.Failed, accessor.DataAccessor.Read(outside).Code);
            Assert.Equal(ExecuteCode.Failed, accessor.DataAccessor.WriteArray(outside, new ArraySegment<short>(new short[2])).Code);
            Assert.Equal(ExecuteCode.Failed, accessor.DataAccessor.ReadString(outside, 2).Code);
            Assert.Equal(ExecuteCode.Failed, accessor.SignalAccessor.ReadBools(B(McPlcStandIn.DeviceSize - 8), 8).Code);
            Assert.Equal(ExecuteCode.Failed, accessor.SignalAccessor.WriteBool(B(McPlcStandIn.DeviceSize), true).Code);
            // One logged 0xC056 per failing call above. The code is cast to a signed 16-bit value,
            // so the match uses its negative decimal text.
            Assert.Equal(5, log.Lines.Count(l => l.Contains(unchecked((short)0xC056).ToString())));
        }

        [Fact]
        public void RecordsOnlyWhenAsked()
        {
            var data = Open().DataAccessor;

            data.Write(W(500), 5);
            data.Read(W(500), ifWriteAccessRecord: false);
            data.Write(W(501), 6, ifWriteAccessRecord: false);
            data.Read(W(500));

            // Calls made with ifWriteAccessRecord false leave no record. CCLinkAddress is a
            // record, so tuples compare by value.
            Assert.Equal(new[] { ("Write", W(500), (object)(short)5, ExecuteCode.Succeed), ("Read", W(500), (short)5, ExecuteCode.Succeed) }, _recorder.Records);
        }

        [Fact]
        public void CacheBlocksSyncWithThePlc()
        {
            var direct = Open(new CCLinkConfig { CacheConfig = new CacheConfig { Enable = false } }).DataAccessor;
            var cached = Open(new CCLinkConfig
            {
                CacheConfig = new CacheConfig
                {
                    CacheBlocks = new[]
                    {
                        new CacheBlockConfig { CacheBlockType = CacheBlockType.Read, Address = W(1000), Count = 20 },
                        new CacheBlockConfig { CacheBlockType = CacheBlockType.Write, Address = W(2000), Count = 10 },
                        new CacheBlockConfig { CacheBlockType = CacheBlockType.Read, Address = B(512), Count = 64 },
                    }
                }
            });

            direct.Write(W(1005), 42);
            direct.Write(B(560), 0b100);
            // Status says Connected before MemoryCCLinkClient.Start has made the blocks' locks; until then a read inside a block throws.
            Assert.True(WaitFor(() =>
            {
                try
                {
                    return cached.DataAccessor.Read(W(1005)).Result == 42 && cached.SignalAccessor.ReadBool(B(562)).Result;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
            }));
            Assert.Equal(ExecuteCode.Succeed, cached.DataAccessor.Write(W(2003), 7).Code);
            // Write-block values reach the PLC later, so poll instead of reading once.
            Assert.True(WaitFor(() => direct.Read(W(2003)).Result == 7));

            // 块之后的地址直接访问PLC
            direct.Write(W(1020), 99);
            direct.Write(B(576), 1);
            Assert.Equal(99, cached.DataAccessor.Read(W(1020)).Result);
            Assert.True(cached.SignalAccessor.ReadBool(B(576)).Result);
            Assert.Equal(ExecuteCode.Succeed, cached.DataAccessor.Write(W(2010), 11).Code);
            Assert.Equal(11, direct.Read(W(2010)).Result);
        }

        [Fact]
        public void ProxyForwardsFramesToThePlc()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped so the proxy can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var accessor = Open(new CCLinkConfig { ProxyServiceConfig = new ProxyServiceConfig { Enable = true, ListenIP = "127.0.0.1", Port = port } });
            accessor.DataAccessor.Write(W(100), 0x1234);

            using (var client = new TcpClient())
            {
                // The proxy listens in the background, so connecting is retried.
                Assert.True(WaitFor(() => { try { client.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } }));
                var stream = client.GetStream();
                // The expected response ends 0x34, 0x12, which is the 0x1234 written at W(100),
                // low byte first.
                stream.Write(new byte[] { 0x50, 0, 0, 0xFF, 0xFF, 3, 0, 12, 0, 16, 0, 1, 4, 0, 0, 100, 0, 0, 0xB4, 1, 0 });
                var response = new byte[13];
                stream.ReadExactly(response);
                Assert.Equal(new byte[] { 0xD0, 0, 0, 0xFF, 0xFF, 3, 0, 4, 0, 0, 0, 0x34, 0x12 }, response);

                // 分段到达的帧与连在一起的两帧各自转发
                var frame = new byte[] { 0x50, 0, 0, 0xFF, 0xFF, 3, 0, 12, 0, 16, 0, 1, 4, 0, 0, 100, 0, 0, 0xB4, 1, 0 };
                // The first 5 bytes go alone and the rest follows with a whole second frame glued
                // on, so the proxy must reassemble and split. Two 13-byte replies are expected.
                stream.Write(frame, 0, 5);
                Thread.Sleep(100);
                stream.Write(frame.Skip(5).Concat(frame).ToArray());
                var responses = new byte[26];
                stream.ReadExactly(responses);
                Assert.Equal(response.Concat(response), responses);
            }

            accessor.Dispose();
            // Dispose closes the proxy listener, so the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void ReconnectsAfterThePlcComesBack()
        {
            var data = Open(new CCLinkConfig { ReconnectInterval = 100 });
            data.DataAccessor.Write(W(600), 60);

            _plc.Stop();
            Assert.Equal(ExecuteCode.Failed, data.DataAccessor.Read(W(600)).Code);
            Assert.NotEqual(CCLinkClientStatus.Connected, data.Status);
            Assert.Equal(ExecuteCode.Failed, data.SignalAccessor.WriteBool(B(640), true).Code);
            Assert.Equal(ExecuteCode.Failed, data.SignalAccessor.WriteBools(B(650), new[] { true, true }).Code);
            // PLC未启动时打开的缓存客户端,PLC启动后也要连上并同步缓存块
            var log = new ListLoggerFactory();
            Garretor.Logging.LoggerFactory.Instance = log;
            var cached = new Accessor(new CCLinkConfig { IP = "127.0.0.1", Port = _plc.Port, ReconnectInterval = 100, CacheConfig = new CacheConfig { CacheBlocks = new[] { new CacheBlockConfig { CacheBlockType = CacheBlockType.Read, Address = W(600), Count = 1 } } } }, Encoding.ASCII, _recorder, NullLogger<Accessor>.Instance);
            Garretor.Logging.LoggerFactory.Instance = NullLoggerFactory.Instance;
            _accessors.Add(cached);
            // An Error line proves the cached client tried and failed while the PLC was down,
            // before the restart below.
            Assert.True(WaitFor(() =>
            {
                // Same lock as Log, which runs on the client's thread.
                lock (log.Lines)
                {
                    return log.Lines.Any(l => l.StartsWith("Error"));
                }
            }));
            // Restart on the same port, because both accessors keep the port they were configured
            // with.
            _plc.Start(_plc.Port);

            Assert.True(WaitFor(() => data.Status == CCLinkClientStatus.Connected));
            Assert.Equal(60, data.DataAccessor.Read(W(600)).Result);
            // 失败的写入重试时再次写入
            Assert.Equal(ExecuteCode.Succeed, data.SignalAccessor.WriteBool(B(640), true).Code);
            Assert.True(data.SignalAccessor.ReadBool(B(640)).Result);
            Assert.Equal(ExecuteCode.Succeed, data.SignalAccessor.WriteBools(B(650), new[] { true, true }).Code);
            Assert.Equal(new[] { true, true }, data.SignalAccessor.ReadBools(B(650), 2).Result);
            Assert.True(WaitFor(() => cached.Status == CCLinkClientStatus.Connected && cached.DataAccessor.Read(W(600)).Result == 60));
        }

        private class ListRecorder : IRecorder
        {
            public List<(string, CCLinkAddress, object, ExecuteCode)> Records { get; } = new List<(string, CCLinkAddress, object, ExecuteCode)>();

            public void Record(string operation, object address, object value, ExecuteCode code)
            {
                Records.Add((operation, (CCLinkAddress)address, value, code));
            }
        }

        /// <summary>
        /// One object is both factory and logger, so every category writes to one list. Each line
        /// starts with the level name.
        /// </summary>
        private class ListLoggerFactory : ILoggerFactory, ILogger
        {
            public List<string> Lines { get; } = new List<string>();

            public ILogger CreateLogger(string categoryName) => this;

            public void AddProvider(ILoggerProvider provider)
            {
            }

            public void Dispose()
            {
            }

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                lock (Lines)
                {
                    Lines.Add($"{logLevel} {formatter(state, exception)} {exception?.Message}");
                }
            }
        }
    }
}
