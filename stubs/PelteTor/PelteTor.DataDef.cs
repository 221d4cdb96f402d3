// Replaces the workstation's library PelteTor.DataDef (a stand-in): only the types and members that the
// plug-in and the example use.
using System.ComponentModel;

namespace PelteTor.DataDef
{
    public interface ISysCtrl
    {
    }

    public static class ModuleDef
    {
        public delegate void DataChangedFunc(IModule module, DataStruct data);
        public delegate void ModuleStateFunc(IModule module, ModuleState state);
    }

    public interface IModule
    {
        ISysCtrl SysCtrl { get; set; }
        IModule Parent { get; set; }
        string SN { get; set; }
        event ModuleDef.DataChangedFunc DataChanged;
        event ModuleDef.ModuleStateFunc StateChanged;
        List<IModule> GetChildren();
        DataStruct GetData(string key);
        List<ErrorCfg> GetErrorCfgs();
        List<MtdItem> GetMtdItems();
        string GetName();
        ModuleState GetState();
        string GetVersion();
        void Run();
        bool SetDataRange(string key, double Min, double Max);
        void SetModules(List<IModule> modules);
        bool SetMtdValue(MtdValue value);
        void SetRunState(RUNState state);
    }

    public delegate void SignalDataFunc(ISignalSource source);

    public interface ISignalSource : IModule
    {
        event SignalDataFunc SignalReceived;
        string SignalName { get; }
        long IntervalTime { get; }
        long BeginTime { get; }
        List<double> Datas { get; }
        bool Visible { get; set; }
        SignalCfg GetSignalCfg();
    }

    public interface ISignalSources
    {
        List<ISignalSource> Signals { get; set; }
        event Action<ISignalSources, ListChangedType, ISignalSource> SignalListChanged;
    }

    public enum ModuleState
    {
        IDLE,
        NORMAL,
        ERROR
    }

    public enum DataState
    {
        VALID,
        INVALID
    }

    public enum RUNState
    {
        BUILD,
        PAUSE,
        RUN,
        STOP
    }

    public class DataStruct
    {
        public string Name { get; set; }
        public double Value { get; set; }
        public DataState State { get; set; }
    }

    public class ErrorCfg
    {
        public int ModuleId { get; set; }
        public int ErrorId { get; set; }
    }

    public class ClientCmd
    {
    }

    public class SignalCfg
    {
    }

    public class MtdItem
    {
        public string Name { get; set; }
        public List<ParamDef> Params { get; set; } = new List<ParamDef>();

        public class ParamDef
        {
            public string Name { get; set; }
            public object Defvalue { get; set; }
            public string Type { get; set; }
            public string Unit { get; set; }
            public double MinValue { get; set; }
            public double MaxValue { get; set; }
        }
    }

    public class MtdValue
    {
        public string Name { get; set; }
        public List<ParamValue> Params { get; set; } = new List<ParamValue>();

        public class ParamValue
        {
            public string Name { get; set; }
            public object Value { get; set; }
        }
    }

    public class ViewState
    {
        public List<ViewItem> BindList { get; set; } = new List<ViewItem>();
        public List<ViewItem> ViewList { get; set; } = new List<ViewItem>();
    }

    public class ViewItem
    {
        public string name { get; set; }
        public string subname { get; set; }
        public string ctrlname { get; set; }
        public string element { get; set; }
        public string mString { get; set; }
    }
}
