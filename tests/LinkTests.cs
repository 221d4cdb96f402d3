/*
 * Integration tests that drive one shared GARVIVEL through the DetectorFixture's TCP listener.
 * Replies queued in Replies answer the module's next polls, whatever those polls ask, and every
 * non-poll line the module sends arrives in Received. The fixture, its queues and the module are
 * shared by the whole collection, so state carries from one test to the next. Handlers that a test
 * adds to the module's events are never removed.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Modules.Tests
{
    [Collection("Detector")]
    public class LinkTests
    {
        private readonly DetectorFixture detector;

        public LinkTests(DetectorFixture detector)
        {
            this.detector = detector;
        }

        /// <summary>
        /// Builds a method value from (name, value) pairs, keeping their order, because the module
        /// sends parameters in the order given.
        /// </summary>
        private static MtdValue Value(string name, params (string Name, object Value)[] values)
        {
            return new MtdValue
            {
                Name = name,
                Params = values.Select(x => new MtdValue.ParamValue { Name = x.Name, Value = x.Value }).ToList()
            };
        }

        [Fact]
        public void DataLinesReachTheChannelsInWindows()
        {
            var windows = new BlockingCollection<string>();
            foreach (var signal in detector.Module.Signals)
            {
                signal.SignalReceived += s => windows.Add($"{((SignalSource)s).SignalProcessorCfg.ChannelID}:{string.Join(",", s.Datas)}");
            }
            foreach (var reply in new[] { "AT+DATA2D=1,10", "AT+DATA2D=2,20", "AT+DATA2D=3,30", "AT+DATA2D=4,40" })
            {
                detector.Replies.Enqueue(reply);
            }

            var got = new List<string>();
            // Stops after four windows, or as soon as no window arrives within 10 seconds, so a
            // silent module fails the assertions instead of hanging.
            while (got.Count < 4 && windows.TryTake(out string window, 10000))
            {
                got.Add(window);
            }
            // Each DATA2D line gives channel 0 its first field and channel 1 its second. The four
            // lines arrive as two windows of two samples per channel: 1,2 then 3,4, and 10,20 then
            // 30,40.
            Assert.Equal(new[] { "0:1,2", "0:3,4" }, got.Where(x => x.StartsWith("0:")));
            Assert.Equal(new[] { "1:10,20", "1:30,40" }, got.Where(x => x.StartsWith("1:")));
        }

        [Fact]
        public void StatusRepliesBecomeTheStatusValues()
        {
            // Drain waits until both replies have been taken by polls and then allows 300 ms for
            // the module to apply them.
            detector.Replies.Enqueue("AT+EXCIT=350");
            detector.Replies.Enqueue("AT+LAMP=1");
            detector.Drain();

            var excitation = detector.Module.GetData("激发波长");
            Assert.Equal(350, excitation.Value);
            Assert.Equal(DataState.VALID, excitation.State);
            Assert.Equal(1, detector.Module.GetData("灯状态").Value);
        }

        [Fact]
        public void The2DMethodSendsLampBaseZeroAndEveryChannelFlag()
        {
            var changes = new List<string>();
            // This handler stays attached after the test, because it is never removed.
            detector.Module.SignalListChanged += (sources, change, signal) => changes.Add($"{change}:{((SignalSource)signal).SignalProcessorCfg.ChannelID}");
            // The fixture configures no source for channel 3, and its flag is still sent.
            Assert.True(detector.Module.SetMtdValue(Value("FLR方法2D", ("灯开启", true), ("自动归零", true), ("通道1", true), ("激发光波长1", 350.0), ("发射波长1", 450.0), ("通道2", false), ("通道3", true))));

            var lines = new List<string>();
            while (lines.Count < 3 && detector.Received.TryTake(out string line, 10000))
            {
                lines.Add(line);
            }
            // Unset wavelengths go out as 0. The fourth group stays {0,0,0}, with no flag, because
            // no fourth channel flag is given.
            Assert.Equal(new[] { "AT+LAMP=1", "AT+BASEZERO", "AT+2DMETHOD=0,0,0,0,2,{True,350,450},{False,0,0},{True,0,0},{0,0,0}" }, lines);
            // Turning 通道2 off removes the source with ChannelID 1, so channel flags count from 1
            // and ChannelID counts from 0.
            Assert.Equal(new[] { "ItemDeleted:1" }, changes);
        }

        [Fact]
        public void TheLinkClearsTheRestartAndDisconnectFaults()
        {
            // Once the link is up, ErrorId 2 must be the only fault left raised for ModuleId 1003.
            var faults = ErrorHandler.GetInstance().Status.Where(x => x.Cfg.ModuleId == 1003).Select(x => x.Cfg.ErrorId);
            Assert.Equal(new[] { 2 }, faults);
        }

        [Fact]
        public void The3DMethodIsSentOnlyWhenEnabled()
        {
            var parameters = new (string, object)[] { ("增益倍数", 10.0), ("时间常数", 2.0), ("数据单位", 0), ("扫描类型", 1), ("固定波长", 350), ("可变波长1", 200), ("可变波长2", 600) };
            // The disabled call still returns true, but it must send nothing.
            Assert.True(detector.Module.SetMtdValue(Value("FLR方法3D", parameters.Prepend(("3D扫描使能", false)).ToArray())));
            Assert.True(detector.Module.SetMtdValue(Value("FLR方法3D", parameters.Prepend(("3D扫描使能", true)).ToArray())));

            // The disabled call sent nothing, so the first line is the enabled one.
            Assert.True(detector.Received.TryTake(out string line, 10000));
            // The parameters follow in the order given, after the flag, with 10.0 written as 10
            // and 2.0 as 2.
            Assert.Equal("AT+3DMETHOD=10,2,0,1,350,200,600", line);
        }

        [Fact]
        public void RecordedFramesAreSavedOnStop()
        {
            // The file is deleted first, so a leftover from an earlier run cannot satisfy the
            // assertions.
            string file = Path.Combine(AppContext.BaseDirectory, "Temp", "FLR3D(1)_RawData.cdf");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            // Recording is switched on before the frames are queued, so both frames are kept. The
            // STOP below writes them out.
            detector.Module.SetMtdValue(Value("记录数据", ("开关状态", true)));
            detector.Replies.Enqueue("AT+DATA3D=1,2,3");
            detector.Replies.Enqueue("AT+DATA3D=4,5");
            detector.Drain();
            detector.Module.SetRunState(RUNState.STOP);

            byte[] cdf = File.ReadAllBytes(file);
            Assert.Equal("CDF\u0001", Encoding.ASCII.GetString(cdf, 0, 4));
            // The record count is 2, one record per DATA3D frame.
            Assert.Equal(2, BinaryPrimitives.ReadInt32BigEndian(cdf.AsSpan(4)));
            // The second dimension, point_number: its name starts at byte 40, its length at 52.
            Assert.Equal("point_number", Encoding.ASCII.GetString(cdf, 40, 12));
            // Byte 40 is reached from 16 bytes of magic, record count, dimension tag and count,
            // plus 20 bytes for scan_number: its length word, 11 characters padded to 12, and its
            // length. The 12-character name needs no padding, so its length follows at 52. The
            // value 5 is the 3 plus 2 points sent.
            Assert.Equal(5, BinaryPrimitives.ReadInt32BigEndian(cdf.AsSpan(52)));
        }
    }
}
