using Garretor;
using Garretor.Comms.Accessors;
using Garretor.Comms.CCLink;
using Garretor.Recorders;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Text;
using System.Threading;

namespace Example
{
    /// <summary>
    /// 打印每条访问记录的记录器
    /// </summary>
    class ConsoleRecorder : IRecorder
    {
        public void Record(string operation, object address, object value, ExecuteCode code)
        {
            // ToJson goes through System.Text.Json, so arrays and strings print in JSON form.
            Console.WriteLine($"  record: {operation} {address} {value.ToJson()} {code}");
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            // The port goes through int.Parse, so a non-numeric second argument throws before any
            // connection is tried.
            var config = new CCLinkConfig { IP = args.Length > 0 ? args[0] : "127.0.0.1", Port = args.Length > 1 ? int.Parse(args[1]) : 5000 };
            using (var accessor = new Accessor(config, Encoding.ASCII, new ConsoleRecorder(), NullLogger<Accessor>.Instance))
            {
                // Accessor在后台连接,首次调用前等待Connected
                for (int i = 0; i < 100 && accessor.Status != CCLinkClientStatus.Connected; i++)
                {
                    Thread.Sleep(50);
                }
                Console.WriteLine($"status: {accessor.Status}");
                // The wait is 100 polls of 50 ms; if the status is still not Connected after that,
                // the exit code is 1.
                if (accessor.Status != CCLinkClientStatus.Connected)
                {
                    return 1;
                }

                var data = accessor.DataAccessor;
                var word = new CCLinkAddress(AreaType.WZ, 100);
                Console.WriteLine($"write W100=1234: {data.Write(word, 1234).Code}");
                Console.WriteLine($"read W100: {data.Read(word).Result}");

                var array = new CCLinkAddress(AreaType.WX, 200);
                // The segment spans the whole three-element array, and ReadArray asks for the same
                // count of 3.
                Console.WriteLine($"write D200..D202=1,2,3: {data.WriteArray(array, new ArraySegment<short>(new short[] { 1, 2, 3 })).Code}");
                Console.WriteLine($"read D200..D202: {string.Join(",", data.ReadArray(array, 3).Result)}");

                var text = new CCLinkAddress(AreaType.ZZ, 300);
                Console.WriteLine($"write R300 \"Hello PLC\" in 8 words: {data.WriteString(text, "Hello PLC", 8).Code}");
                // ReadString uses its defaults here, trimming trailing spaces; that matches the
                // default padding char ' ' used by WriteString.
                Console.WriteLine($"read R300: \"{data.ReadString(text, 8).Result}\"");

                var bits = accessor.SignalAccessor;
                var bit = new CCLinkAddress(AreaType.WY, 16);
                Console.WriteLine($"write B16..B19=1,0,1,1: {bits.WriteBools(bit, new[] { true, false, true, true }).Code}");
                Console.WriteLine($"read B16..B19: {string.Join(",", bits.ReadBools(bit, 4).Result)}");
            }
            return 0;
        }
    }
}
