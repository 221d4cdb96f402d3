/*
 * Turns a stream of single values into fixed-size windows and raises SignalReceived for each
 * window. AddValue subtracts the current baseline and queues the value. RefreshSignal, started by
 * Run on the thread pool, moves queued values into Datas and advances BeginTime by IntervalTime
 * per sample. Init must supply the configuration before Run, because the refresh loop reads it.
 * The IModule members return fixed values.
 */
using System.Collections.Concurrent;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public class SignalSource : ISignalSource
    {
        public event SignalDataFunc? SignalReceived;

        /// <summary>
        /// Last raw value given to AddValue, before the baseline is subtracted; SetBaseLine copies
        /// it.
        /// </summary>
        private double SignalValue { get; set; }

        public SignalProcessorCfg SignalProcessorCfg {  get; set; }

        public string SignalName => SignalProcessorCfg.SignalName;

        private long beginTime { get; set; }
        public long IntervalTime => SignalProcessorCfg.IntervalTime;
        public long BeginTime => beginTime;

        public double baseline;
        public List<double> Datas => dataList;
        public bool Visible { get; set; } = true;

        private readonly List<double> dataList = new List<double>();
        private readonly ConcurrentQueue<double> concurrentQueue = new ConcurrentQueue<double>();

        public SignalCfg GetSignalCfg()
        {
            return SignalProcessorCfg.SignalCfg;
        }

        /// <summary>
        /// False resets the baseline to zero. True takes the last raw value as the baseline, but
        /// only once Datas holds data; otherwise the old baseline stays. Values already queued keep
        /// their old offset.
        /// </summary>
        public void SetBaseLine(bool value)
        {
            if (!value)
            {
                baseline = 0;
                return;
            }
            if (Datas.Count > 0)
            {
                baseline = SignalValue;
            }
        }

        public void AddValue(double value)
        {
            SignalValue = value;
            // Once more than 1000 values wait, the oldest is dropped before adding, so a stalled
            // refresh loop loses old samples instead of growing the queue.
            if (concurrentQueue.Count > 1000)
            {
                concurrentQueue.TryDequeue(out _);
            }
            concurrentQueue.Enqueue(value - baseline);
        }

        private async Task RefreshSignal()
        {
            var ms = TimeSpan.FromSeconds(SignalProcessorCfg.RefreshInterval);
            // Window size in samples: an IntervalTime of 50 gives 20. An IntervalTime of 0 throws
            // here, and any value above 1000 gives 0.
            int count = (int)(1000 / SignalProcessorCfg.IntervalTime);
            var i = 0;
            while (true)
            {
                if (concurrentQueue.TryDequeue(out var data))
                {
                    beginTime += SignalProcessorCfg.IntervalTime;
                    dataList.Add(data);
                    // With no subscriber the counter keeps rising and Datas keeps growing. The
                    // first sample after a handler subscribes fires the event at once.
                    if (++i < count || SignalReceived == null)
                    {
                        continue;
                    }
                    i = 0;
                    // Keeps only the newest count samples, so each event sees one window. With
                    // count 20 and 21 stored, one sample is removed.
                    dataList.RemoveRange(0, dataList.Count - count);
                    SignalReceived.Invoke(this);
                    continue;
                }
                // 如果队列为空
                await Task.Delay(ms);
            }
        }
        #region IModule
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }

        public event ModuleDef.DataChangedFunc? DataChanged;
        public event ModuleDef.ModuleStateFunc? StateChanged;

        public List<IModule> GetChildren()
        {
            return null;
        }

        public DataStruct GetData(string key)
        {
            return null;
        }

        public List<ErrorCfg> GetErrorCfgs()
        {
            return new List<ErrorCfg>();
        }

        public List<MtdItem> GetMtdItems()
        {
            return new List<MtdItem>();
        }

        public string GetName()
        {
            return SignalProcessorCfg.ModuleName;
        }

        public ModuleState GetState()
        {
            return ModuleState.IDLE;
        }

        public string GetVersion()
        {
            return "V20240105";
        }

        /// <summary>
        /// Only stores the configuration that RefreshSignal, SignalName and GetName read.
        /// </summary>
        public bool Init(SignalProcessorCfg signalProcessorCfg)
        {
            try
            {
                this.SignalProcessorCfg = signalProcessorCfg;
                return true;
            }
            catch (Exception ex)
            {
                PelteTor.Logger.Log.Error(ex);
            }
            return false;
        }

        public void Run()
        {
            _ = Task.Run(RefreshSignal);
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public void SetModules(List<IModule> modules)
        {
        }

        public bool SetMtdValue(MtdValue value)
        {
            return false;
        }

        public void SetRunState(RUNState state)
        {
        }
        #endregion
    }
}
