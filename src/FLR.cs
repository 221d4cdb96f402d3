/*
 * Connects to the detector through a NetMQ stream socket, sends the configured query commands on a
 * timer, and passes received bytes to a separate parser thread. LoadCfg must run before Run,
 * because it creates the queues and the configuration that Run uses. Run blocks in the poller. The
 * monitor enables the timer on connect and disables it on disconnect; the timer fills send,
 * SendReady drains it, and ReceiveReady moves payloads into queue. ParseThread splits them into
 * lines, records each key=value pair and pushes numeric frames onto FrameQueue. Module 1003 error
 * states are raised and cleared as the connection changes.
 */
using NetMQ;
using NetMQ.Monitoring;
using NetMQ.Sockets;
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using PelteTor.Common;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// Polls the detector over a TCP stream socket, splits replies on CRLF and turns key=value
    /// lines into data frames on FrameQueue.
    /// </summary>
    public class FLR
    {
        private List<string> infolist = new List<string>();
        NetMQTimer netMQTimer { get; set; }
        public ConcurrentQueue<FLRDataFrame> FrameQueue { get; set; }

        public bool IsConnected { get; set; }

        /// <summary>
        /// Commands waiting to go out. The timer fills this queue and Client_SendReady empties it
        /// on the poller thread.
        /// </summary>
        public ConcurrentQueue<string> send;

        /// <summary>
        /// Latest value received for each key, still ending in the line's CRLF. A later line with
        /// the same key replaces the stored value.
        /// </summary>
        public ConcurrentDictionary<string, string> keyValuePairs = new ConcurrentDictionary<string, string>();

        public FLRCfg fLRCfg { get; set; }

        /// <summary>
        /// Carries raw payload frames from the poller thread to ParseThread, whose Dequeue blocks
        /// until a frame arrives.
        /// </summary>
        NetMQQueue<byte[]> queue;

        /// <summary>
        /// Consecutive reads in ParseThread that produced no complete line.
        /// </summary>
        private long count;

        /// <summary>
        /// Returns true only when the system configuration file is read. If the read yields
        /// nothing, a default FLRCfg is written to that path and false is returned, but the queues
        /// and the default config are still set. Exceptions are logged and also give false. usrCfg
        /// is not read.
        /// </summary>
        public bool LoadCfg(string sysCfg, string usrCfg)
        {
            try
            {
                queue = new NetMQQueue<byte[]>();

                FrameQueue = new ConcurrentQueue<FLRDataFrame>();

                send = new ConcurrentQueue<string>();

                fLRCfg = mConfig.XmlRead<FLRCfg>(sysCfg, false);
                if (fLRCfg != null)
                {
                    return true;
                }
                fLRCfg = new FLRCfg();
                mConfig.XmlWrite(sysCfg, fLRCfg);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        public void Run()
        {
            netMQTimer = new NetMQTimer(TimeSpan.FromSeconds(fLRCfg.NetMQTimerInterval));
            // The timer stays off until Monitor_Connected enables it, so no commands build up
            // before the link exists.
            netMQTimer.Enable = false;
            netMQTimer.Elapsed += NetMQTimer_Elapsed;
            using (var client = new StreamSocket())
            {
                using NetMQPoller poller = new NetMQPoller { netMQTimer };
                var monitor = new NetMQMonitor(client, "inproc://monitor.socket", SocketEvents.Connected | SocketEvents.Disconnected);
                // Error 1 of module 1003 is raised on every start and cleared by
                // Monitor_Connected.
                ErrorHandler.GetInstance().UpdateError(1003, 1);// 重启故障
                monitor.Connected += Monitor_Connected;
                monitor.Disconnected += Monitor_Disconnected;
                monitor.AttachToPoller(poller);
                // When the socket is disposed, unsent messages get up to five seconds to leave.
                client.Options.Linger = TimeSpan.FromSeconds(5);
                client.Connect($"tcp://{fLRCfg.IP}:{fLRCfg.Port}");
                poller.Add(client);
                client.SendReady += Client_SendReady;
                client.ReceiveReady += Client_ReceiveReady;

                Thread parser = new Thread(ParseThread);
                parser.Priority = ThreadPriority.Lowest;
                parser.Start();
                // Blocks this thread until the poller stops; the socket and poller are disposed
                // after that.
                poller.Run();
            }
        }

        /// <summary>
        /// Stops polling, raises error 3 and clears error 2. The Status checks keep it from raising
        /// an error that is already present or clearing one that is absent.
        /// </summary>
        private void Monitor_Disconnected(object? sender, NetMQMonitorSocketEventArgs e)
        {
            netMQTimer.Enable = false;
            IsConnected = false;
            if (!ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 3))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 3);
            }
            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 2))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 2, false);
            }
            Log.Info("PDA Socket disconnected.");
        }

        /// <summary>
        /// Starts polling and reverses the disconnect state: errors 1 and 3 are cleared and error 2
        /// is raised, each only when needed.
        /// </summary>
        private void Monitor_Connected(object? sender, NetMQMonitorSocketEventArgs e)
        {
            netMQTimer.Enable = true;
            IsConnected = true;
            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 1))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 1, false);
            }
            if (ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 3))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 3, false);
            }
            if (!ErrorHandler.GetInstance().Status.Any(x => x.Cfg.ModuleId == 1003 && x.Cfg.ErrorId == 2))
            {
                ErrorHandler.GetInstance().UpdateError(1003, 2);
            }
            Log.Info("PDA Socket connected.");
        }

        private void NetMQTimer_Elapsed(object? sender, NetMQTimerEventArgs e)
        {
            // Commands are added only while fewer than 100 are waiting. With three commands per
            // tick and 99 waiting, the queue reaches 102 and then stops growing until it drains.
            if (send.Count < 100)
            {
                fLRCfg.PDAList.ForEach(x =>
                {
                    send.Enqueue(x);
                });
            }
        }

        private void Client_SendReady(object? sender, NetMQSocketEventArgs e)
        {
            while (send.TryDequeue(out string value))
            {
                // A stream socket needs the peer identity frame before each payload. Each command
                // is trimmed and ended with CRLF.
                value = value.Trim() + "\r\n";
                e.Socket.SendMoreFrame(e.Socket.Options.Identity).SendFrame(value);
            }
        }

        /// <summary>
        /// Bytes build up across reads, so a line split over several frames is put back together
        /// before it is parsed.
        /// </summary>
        private void ParseThread()
        {
            List<byte> bytes = new List<byte>();
            byte[] signs = Encoding.ASCII.GetBytes("\r\n");
            while (true)
            {
                var data = queue.Dequeue();
                bytes.AddRange(data);
                var messages = GetMessage(bytes, signs);
                if (messages.Count > 0)
                {
                    count = 0;
                    foreach (var message in messages)
                    {
                        if (!ParseLine(message))
                        {
                            // 可能丢数据了
                            Log.Info("解析数据异常:" + Encoding.ASCII.GetString(message.ToArray()));
                        }
                    }
                }
                else
                {
                    // After more than five reads without a line terminator the buffer is logged
                    // and dropped, and the count starts again, so a stray byte cannot block parsing
                    // forever.
                    if (++count > 5)
                    {
                        Log.Info($"当前错误计数:{count}");
                        Log.Info("解析数据异常:" + Encoding.ASCII.GetString(bytes.ToArray()));
                        bytes.Clear();
                        count = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Splits the array into 16-byte blocks only when its length is an exact multiple of 16.
        /// For example, 32 bytes give two blocks and 20 bytes give an empty result.
        /// </summary>
        private IEnumerable<byte[]> GetMessage(byte[] bytes)
        {
            IEnumerable<byte[]> messages = new List<byte[]>();
            var size = Math.DivRem(bytes.Length, 16, out int remainder);
            if (remainder == 0)
            {
                for (int i = 0; i < size; i++)
                {
                    messages = messages.Append(bytes.Skip(i * 16).Take(16).ToArray());
                }
            }
            return messages;
        }

        /// <summary>
        /// Finds the terminator bytes in order and reports the position of the last one. For
        /// "ab\r\n", the CR is at 2 and the LF search starts there and finds 3, which equals 2 + 1,
        /// so index is 3. A missing byte, or an LF not right after the CR, returns false.
        /// </summary>
        bool FindIndex(List<byte> bytes, byte[] signs, out int index)
        {
            index = 0;
            foreach (var item in signs)
            {
                var temp = bytes.FindIndex(index, x => x == item);
                if (temp == -1)
                {
                    return false;
                }
                if (index != 0 && temp != (index + 1))
                {
                    return false;
                }
                index = temp;
            }
            return true;
        }

        /// <summary>
        /// Cuts complete lines off the front of the buffer, terminator included, and leaves any
        /// partial tail for the next read. With the LF at index 3, size is 3 + 2 - 1 = 4, so
        /// "ab\r\n" is taken and removed.
        /// </summary>
        private List<IEnumerable<byte>> GetMessage(List<byte> bytes, byte[] signs)
        {
            List<IEnumerable<byte>> messages = new List<IEnumerable<byte>>();
            while (FindIndex(bytes, signs, out int index))
            {
                var size = index + signs.Length - 1;
                messages.Add(bytes.Take(size).ToList());
                bytes.RemoveRange(0, size);
            }
            return messages;
        }

        /// <summary>
        /// A line counts as parsed only when it splits into exactly two parts on '=', its key after
        /// the first three characters names a DataType, and its value parses into a frame. The pair
        /// is stored even when the later steps fail. A key shorter than three characters throws;
        /// the exception is logged and the method returns false.
        /// </summary>
        private bool ParseLine(IEnumerable<byte> message)
        {
            try
            {
                var str = Encoding.ASCII.GetString(message.ToArray());
                var arrs = str.Split("=");
                if (arrs.Length == 2)
                {
                    keyValuePairs.AddOrUpdate(arrs[0], arrs[1], (x, y) => arrs[1]);
                    if (Enum.TryParse<DataType>(arrs[0].Substring(3), out DataType dataType) && GetFLRDataFrame(arrs[1], dataType, out FLRDataFrame value))
                    {
                        // Removes the oldest frame before adding once the count passes 10000, so
                        // the queue stays near that size when nothing reads it.
                        if (FrameQueue.Count > 10000)
                        {
                            FrameQueue.TryDequeue(out _);
                        }
                        FrameQueue.Enqueue(value);
                        return true;
                    }
                }
                else
                {
                    Log.Warn("命令解码异常:" + str);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }


        /// <summary>
        /// Trims the value, including the line's CRLF, splits it on commas and parses each part as
        /// a double in the current culture. A part that fails to parse gives false and leaves a
        /// partly filled frame. Times is not set here.
        /// </summary>
        private bool GetFLRDataFrame(string data, DataType dataType, out FLRDataFrame fLRDataFrame)
        {

            fLRDataFrame = new FLRDataFrame();
            try
            {
                fLRDataFrame.DataType = dataType;
                fLRDataFrame.Data = data.Trim().Split(',').Select(x => double.Parse(x)).ToList();
                fLRDataFrame.Nums= fLRDataFrame.Data.Count;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        private void Client_ReceiveReady(object? sender, NetMQSocketEventArgs e)
        {
            // A stream socket delivers the peer identity frame before the data, so only a frame
            // with no further part after it is queued.
            var bytes = e.Socket.ReceiveFrameBytes(out bool more);
            if (!more)
            {
                queue.Enqueue(bytes);
            }
        }
    }
}
