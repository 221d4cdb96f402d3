/*
 * Holds the detector link settings, which are stored as XML through mConfig. IP and Port form the
 * tcp address that FLR.Run connects to, and NetMQTimerInterval is the number of seconds between
 * polls (2 by default). PDAList holds the commands queued on each poll; it has no default and
 * comes only from the file.
 */
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    public class FLRCfg
    {
        public string flr_status { get; set; } = "FLR系统状态";
        
        public string flr_warn { get; set; } = "FLR警告信息";

        public string flr_Wavelength1 { get; set; } = "FLR激发波长";

        public string flr_Wavelength2 { get; set; } = "FLR发射波长";

        public string lamp_status { get; set; } = "FLR灯状态";

        public int Port { get; set; } = 8080;

        public string Name { get; set; } = "GARVIVEL";

        public FLRCfg()
        {
            this.NetMQTimerInterval = 2;
        }
        public string ComId;

        public double NetMQTimerInterval { get; set; }
        public uint ModuleId = 1007;

        public string IP = "192.168.0.30";

        public List<string> PDAList { get; set; }

        public List<ClientCmd> InitCmds { get; set; } = new List<ClientCmd>();
        public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        public List<SignalProcessorCfg> SignalSourceCfgList { get; set; }
    }
}
