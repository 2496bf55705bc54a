// PLC stand-in, not a PLC: no Mitsubishi PLC is on these machines, so this small TCP server on
// 127.0.0.1 takes its place for the example and the tests. It speaks the MC protocol 3E binary
// frame for real: batch read 0x0401 and batch write 0x1401 in word units (subcommand 0) on the ten
// device codes of src/DotNet/Garretor.Comm.CCLink/AreaCode.cs, with its own memory per device (bit
// devices B, M, SB, SM pack 16 bits a word from the device number), and a non-zero end code for an
// out-of-range access or an unknown command, device or subcommand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PlcStandIn
{
    public sealed class McPlcStandIn
    {
        /// <summary>
        /// 每个软元件的点数(字软元件为字,位软元件为位)
        /// </summary>
        public const int DeviceSize = 0x10000;

        private static readonly byte[] BitDevices = { 0xA0, 0x90, 0xA1, 0x91 };
        private static readonly byte[] WordDevices = { 0xB4, 0xAF, 0xB0, 0xA8, 0xB5, 0xA9 };

        private readonly Dictionary<byte, bool[]> _bits = new Dictionary<byte, bool[]>();
        private readonly Dictionary<byte, short[]> _words = new Dictionary<byte, short[]>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        public McPlcStandIn()
        {
            foreach (var code in BitDevices)
            {
                _bits[code] = new bool[DeviceSize];
            }
            foreach (var code in WordDevices)
            {
                _words[code] = new short[DeviceSize];
            }
        }

        /// <summary>
        /// 监听端口
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// 在127.0.0.1上开始监听(0为任意空闲端口),内存保持不变
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            var listener = _listener;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>
        /// 停止监听并断开所有连接
        /// </summary>
        public void Stop()
        {
            _listener?.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
                _clients.Clear();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    var header = new byte[9];
                    stream.ReadExactly(header);
                    var body = new byte[BitConverter.ToUInt16(header, 7)];
                    stream.ReadExactly(body);
                    var data = Handle(body, out var endCode);
                    var response = new byte[11 + data.Length];
                    response[0] = 0xD0;
                    Array.Copy(header, 2, response, 2, 5);
                    BitConverter.GetBytes((ushort)(2 + data.Length)).CopyTo(response, 7);
                    BitConverter.GetBytes(endCode).CopyTo(response, 9);
                    data.CopyTo(response, 11);
                    stream.Write(response);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// 处理请求(监视定时器之后的部分),返回响应数据
        /// </summary>
        private byte[] Handle(byte[] body, out ushort endCode)
        {
            endCode = 0xC059;
            if (body.Length < 12)
            {
                return Array.Empty<byte>();
            }
            var command = BitConverter.ToUInt16(body, 2);
            var subcommand = BitConverter.ToUInt16(body, 4);
            var device = body[6] | body[7] << 8 | body[8] << 16;
            var code = body[9];
            var count = BitConverter.ToUInt16(body, 10);
            var isWrite = command == 0x1401;
            // Only word-unit batch read and write are served here; any other command, including
            // the bit-unit subcommand 1 that a real PLC also accepts, gets end code 0xC059.
            if (command != 0x0401 && !isWrite || subcommand != 0)
            {
                return Array.Empty<byte>();
            }
            var isBit = _bits.TryGetValue(code, out var bits);
            if (!isBit && !_words.ContainsKey(code))
            {
                endCode = 0xC05A;
                return Array.Empty<byte>();
            }
            if (count < 1 || count > 960 || isWrite && body.Length != 12 + count * 2)
            {
                endCode = 0xC051;
                return Array.Empty<byte>();
            }
            // Every device here has the same fixed 0x10000 points, whereas on a real PLC device
            // ranges depend on its model and parameters.
            if (device + count * (isBit ? 16 : 1) > DeviceSize)
            {
                endCode = 0xC056;
                return Array.Empty<byte>();
            }
            endCode = 0;
            var result = isWrite ? Array.Empty<byte>() : new byte[count * 2];
            lock (_words)
            {
                for (int i = 0; i < count; i++)
                {
                    if (isWrite)
                    {
                        var value = BitConverter.ToUInt16(body, 12 + i * 2);
                        if (isBit)
                        {
                            for (int b = 0; b < 16; b++)
                            {
                                bits[device + i * 16 + b] = (value >> b & 1) == 1;
                            }
                        }
                        else
                        {
                            _words[code][device + i] = (short)value;
                        }
                    }
                    else
                    {
                        var value = 0;
                        if (isBit)
                        {
                            for (int b = 0; b < 16; b++)
                            {
                                value |= bits[device + i * 16 + b] ? 1 << b : 0;
                            }
                        }
                        else
                        {
                            value = _words[code][device + i];
                        }
                        BitConverter.GetBytes((ushort)value).CopyTo(result, i * 2);
                    }
                }
            }
            return result;
        }

        public static void Main(string[] args)
        {
            var standIn = new McPlcStandIn();
            standIn.Start(args.Length > 0 ? int.Parse(args[0]) : 5000);
            Console.WriteLine($"PLC stand-in (MC protocol 3E binary) listening on 127.0.0.1:{standIn.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
