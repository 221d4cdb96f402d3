using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Modules.Tests
{
    /// <summary>
    /// The test's detector: a TCP listener on 127.0.0.1 that answers each poll with the next
    /// queued reply and keeps every other line it gets. One GARVIVEL runs against it for the
    /// whole collection, since only one can Run in a process.
    /// </summary>
    public class DetectorFixture
    {
        public GARVIVEL Module { get; } = new GARVIVEL();
        public ConcurrentQueue<string> Replies { get; } = new ConcurrentQueue<string>();
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public DetectorFixture()
        {
            listener.Start();
            string cfg = Path.Combine(Path.GetTempPath(), $"flr-{Guid.NewGuid()}.xml");
            mConfig.XmlWrite(cfg, new FLRCfg
            {
                IP = "127.0.0.1",
                Port = ((IPEndPoint)listener.LocalEndpoint).Port,
                NetMQTimerInterval = 0.05,
                PDAList = new List<string> { "AT+DATA2D?", "AT+DATA3D?" },
                SignalSourceCfgList = new List<SignalProcessorCfg>
                {
                    new SignalProcessorCfg { Visible = true, ChannelID = 0, IntervalTime = 500, RefreshInterval = 0.01 },
                    new SignalProcessorCfg { Visible = true, ChannelID = 1, IntervalTime = 500, RefreshInterval = 0.01 }
                }
            });
            Assert.True(Module.Init(cfg, ""));
            // The plug-in's link loop holds a pool thread for good and a waiting test holds another;
            // on a two-core machine the socket's completions would then wait for the pool to grow.
            ThreadPool.SetMinThreads(8, 8);
            new Thread(Serve) { IsBackground = true }.Start();
            Module.Run();
            Assert.True(SpinWait.SpinUntil(() => Module.GetState() == ModuleState.NORMAL, 10000));
        }

        private void Serve()
        {
            using var client = listener.AcceptTcpClient();
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (!line.EndsWith("?"))
                {
                    Received.Add(line);
                }
                else if (Replies.TryDequeue(out string reply))
                {
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(reply + "\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// Waits until every queued reply went out and the module had time to take it in.
        /// </summary>
        public void Drain()
        {
            SpinWait.SpinUntil(() => Replies.IsEmpty, 10000);
            Thread.Sleep(300);
        }
    }

    [CollectionDefinition("Detector")]
    public class DetectorCollection : ICollectionFixture<DetectorFixture>
    {
    }
}
