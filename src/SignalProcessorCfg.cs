/*
 * Configures one SignalSource. IntervalTime sets the window of 1000 / IntervalTime samples and is
 * added to BeginTime for each sample. RefreshInterval is the number of seconds the refresh loop
 * waits when its queue is empty.
 */
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public class SignalProcessorCfg
    {
        public bool Visible { get; set; }

        public SignalProcessorCfg()
        {
            this.RefreshInterval = 1;
            this.ModuleName = "模块名称";
            this.SignalName = "信号名称";
            this.IntervalTime = 50;
        }

        public string ModuleName { get; set; }

        public string SignalName { get; set; }

        public long IntervalTime { get; set; }

        public double RefreshInterval { get; set; }

        public SignalCfg SignalCfg { get; set; }
        public int ChannelID { get; set; }
    }
}
