// Stands in for the FLR fluorescence detector (a stand-in, not the device): a TCP server on
// 127.0.0.1 that reads the plug-in's CRLF "AT+" lines, keeps what it is told and answers the polls.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FlrDevice
{
    public static class Program
    {
        private static readonly ConcurrentDictionary<string, string> state = new ConcurrentDictionary<string, string>();
        private static long samples;
        private static volatile bool scanning;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"FLR detector stand-in on 127.0.0.1:{port}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (!line.EndsWith("?"))
                        {
                            // Every line but a poll is shown, so a user sees what the plug-in sent.
                            Console.WriteLine(line);
                            Take(line);
                            continue;
                        }
                        string reply = Reply(line.Substring(3, line.Length - 4));
                        if (reply != null)
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// "AT+NAME=value" keeps value under NAME; "AT+3DMETHOD=..." starts the 3D rows and
        /// "AT+STOP" ends them.
        /// </summary>
        private static void Take(string line)
        {
            if (!line.StartsWith("AT+"))
            {
                return;
            }
            string[] parts = line.Substring(3).Split('=', 2);
            if (parts.Length == 2)
            {
                state[parts[0]] = parts[1];
            }
            if (parts[0] == "3DMETHOD")
            {
                scanning = true;
            }
            else if (parts[0] == "STOP")
            {
                scanning = false;
            }
        }

        /// <summary>
        /// The answer to "AT+NAME?", or null when there is none: a 3D row is only given while a
        /// 3D method runs.
        /// </summary>
        private static string Reply(string name)
        {
            long n = Interlocked.Increment(ref samples);
            if (name == "DATA2D")
            {
                // Four channels, each a wave of its own height, scaled by the gain; dark while the
                // lamp is off.
                bool lamp = state.TryGetValue("LAMP", out string l) && l == "1";
                double gain = state.TryGetValue("GAIN", out string g) && double.TryParse(g, CultureInfo.InvariantCulture, out double v) && v > 0 ? v : 1;
                return "AT+DATA2D=" + Join(Enumerable.Range(1, 4).Select(c => lamp ? gain * c * 100 * (1 + Math.Sin(n / 200.0)) : 0));
            }
            if (name == "DATA3D")
            {
                // A peak that moves along a row of ten points.
                return scanning ? "AT+DATA3D=" + Join(Enumerable.Range(0, 10).Select(k => 100 * Math.Exp(-Math.Pow(k - n / 5 % 10, 2) / 4))) : null;
            }
            return $"AT+{name}={state.GetValueOrDefault(name, "0")}";
        }

        private static string Join(IEnumerable<double> values)
        {
            return string.Join(",", values.Select(x => Math.Round(x, 3).ToString(CultureInfo.InvariantCulture)));
        }
    }
}
