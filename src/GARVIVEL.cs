/*
 * Connects an FLR device object to the host module framework. Init registers two method
 * definitions (2D and 3D) with their parameter lists, loads the device config and creates a
 * running signal source for each visible configured channel. Run then starts the device loop and
 * UpData, which routes incoming frames to those sources or to the 3D data store and copies polled
 * status replies into StateValue. SetMtdValue dispatches a method value by name to FLR2DMETHOD or
 * FLR3DMETHOD, which turn it into an AT command string queued on fLR.send. Init must run before
 * any other member, because fLR, StateValue and PluginBind are only created there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.Modules.APUSPDAModule;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    public class GARVIVEL:IModule,ISignalSources
    {
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }
        #region IModule
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;
        public List<IModule> GetChildren()
        {
            return null;
        }
        /// <summary>
        /// Returns the cached status value for a key filled by UpData, or null for a key not in
        /// StateValue. Validity follows the connection state, so a value cached before a disconnect
        /// is reported INVALID.
        /// </summary>
        public DataStruct GetData(string key)
        {
            if (StateValue.TryGetValue(key, out double sV))
            {
                DataStruct v = new DataStruct();
                v.Name = key;
                v.Value = sV;
                v.State = GetState() == ModuleState.NORMAL ? DataState.VALID : DataState.INVALID;
                return v;
            }
            return null;
        }
        /// <summary>
        /// Reads the error list from the loaded device config, so it depends on Init having loaded
        /// it.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            return fLR.fLRCfg.ErrorList;
        }
        public List<MtdItem> GetMtdItems()
        {
            // Any exception from the binding is logged and turned into a null result.
            try
            {
                return PluginBind.GetMtdItems();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;

        }
        public string GetName()
        {
            return "GARVIVEL";
        }
        /// <summary>
        /// State depends only on the device connection flag: connected is NORMAL, anything else is
        /// ERROR.
        /// </summary>
        public ModuleState GetState()
        {
            if (fLR.IsConnected)
            {
                return ModuleState.NORMAL;
            }
            else
            {
                return ModuleState.ERROR;
            }
        }
        public string GetVersion()
        {
            return "V230306001";
        }
        public APUSPDAModule.PluginBind PluginBind { get; set; }
        public event Action<ISignalSources, ListChangedType, ISignalSource> SignalListChanged;
        #endregion

        #region FLR
        private FLR fLR;
        private MtdValue mtdValue;
        private List<SignalSource> signalSources = new List<SignalSource>();
        public List<ISignalSource> Signals { get; set; } = new List<ISignalSource>();
        public Dictionary<string, double> StateValue;
        /// <summary>
        /// Returns true only when the device config loads; a failed load or any exception gives
        /// false. Both method items are added to PluginBind before the config is loaded, so they
        /// stay registered even when Init fails.
        /// </summary>
        public bool Init(string sysCfg, string usrCfg)
        {
            try
            {
                Signals = new List<ISignalSource>(); 
                StateValue = new Dictionary<string, double> {
                    { "激发波长", 0 },
                    { "发射波长", 0 },
                    { "灯状态", 0 }
                };
                fLR = new FLR();
                PluginBind = new APUSPDAModule.PluginBind();
                // The Sub numbers give the field order in the 2D command: FLR2DMETHOD handles Sub
                // 0 and 1 itself and writes Subs 2 to 10 in order.
                PluginBind.PluginMtdItem flr2d = new APUSPDAModule.PluginBind.PluginMtdItem();
                flr2d.GetCommand = FLR2DMETHOD;
                flr2d.Name = "FLR方法2D";
                flr2d.Params.Add(new PluginBind.PluginParamDef { Name = "灯开启", Defvalue = false, Type = "bool", Sub = 0 });
                flr2d.Params.Add(new PluginBind.PluginParamDef { Name = "自动归零", Defvalue = false, Type = "bool", Sub = 1 });
                flr2d.Params.Add(new PluginBind.PluginParamDef { Name = "频率", Defvalue = 0, Type = "double", Sub = 2, Unit = "Hz" });
                flr2d.Params.Add(new PluginBind.PluginParamDef { Name = "增益倍数", Defvalue = 0, Type = "double", Sub = 3, MinValue = 0, MaxValue = 1000 });
                flr2d.Params.Add(new PluginBind.PluginParamDef { Name = "时间常数", Defvalue = 0, Type = "double", Sub = 4, MinValue = 0, MaxValue = 4 });
                flr2d.Params.Add(new PluginBind.PluginParamDef { Name = "数据单位", Defvalue = 0, Type = "int", Sub = 5, MinValue = 0, MaxValue = 1 });
                flr2d.Params.Add(new PluginBind.PluginParamDef { Name = "通道数", Defvalue = 1, Type = "int", Sub = 6, MinValue = 0, MaxValue = 4, Visible=false});
                // Each channel adds three parameters that share one Sub: its enable flag,
                // excitation and emission wavelength. For i=0 they share Sub 7, and for i=3 they
                // share Sub 10. A Sub with three or more entries is what FLR2DMETHOD treats as a
                // channel group.
                int sub = 7;
                for (int i = 0; i < 4; i++)
                {
                    flr2d.Params.Add(new PluginBind.PluginParamDef { Name = $"通道{i + 1}", Defvalue = false, Type = "bool", Sub = i + sub });
                    flr2d.Params.Add(new PluginBind.PluginParamDef { Name = $"激发光波长{i + 1}", MinValue = int.MinValue, MaxValue = int.MaxValue, Type="double", Sub = i + sub, Unit = "nm" });
                    flr2d.Params.Add(new PluginBind.PluginParamDef { Name = $"发射波长{i + 1}", MinValue = int.MinValue, MaxValue = int.MaxValue, Type="double", Sub = i + sub, Unit = "nm" });
                }

                PluginBind.PluginMtdItems.Add(flr2d);

                // Sub 0 is the enable flag that gates sending. Subs 1 to 7 become the seven
                // comma-separated command fields.
                PluginBind.PluginMtdItem flr3d = new APUSPDAModule.PluginBind.PluginMtdItem();
                flr3d.GetCommand = FLR3DMETHOD;
                flr3d.Name = "FLR方法3D";
                flr3d.Params.Add(new PluginBind.PluginParamDef { Name = "3D扫描使能", Defvalue = false, Type = "bool", Sub = 0 });                
                flr3d.Params.Add(new PluginBind.PluginParamDef { Name = "增益倍数", Defvalue = 1, Type = "double", Sub = 1, MinValue = 0, MaxValue = 1000 });
                flr3d.Params.Add(new PluginBind.PluginParamDef { Name = "时间常数", Defvalue = 0, Type = "double", Sub = 2, MinValue = 0, MaxValue = 4 });
                flr3d.Params.Add(new PluginBind.PluginParamDef { Name = "数据单位", Defvalue = 0, Type = "int", Sub = 3, MinValue = 0, MaxValue = 1 });
                flr3d.Params.Add(new PluginBind.PluginParamDef { Name = "扫描类型", Defvalue = 0, Type = "int", Sub = 4, MinValue = 0, MaxValue = 1 });
                flr3d.Params.Add(new PluginBind.PluginParamDef { Name = "固定波长", Defvalue = 1, Type = "int", Sub =5, Unit = "nm" });
                flr3d.Params.Add(new PluginBind.PluginParamDef { Name = "可变波长1", Defvalue = 1, Type = "int", Sub = 6, Unit = "nm" });
                flr3d.Params.Add(new PluginBind.PluginParamDef { Name = "可变波长2", Defvalue = 1, Type = "int", Sub = 7, Unit = "nm" });
                PluginBind.PluginMtdItems.Add(flr3d);
                if (fLR.LoadCfg(sysCfg, usrCfg))
                {
                    // Only configs marked Visible get a source. Each source is started at once and
                    // added to both lists, so signalSources and Signals hold the same objects.
                    fLR.fLRCfg.SignalSourceCfgList.ForEach(x =>
                    {
                        if(x.Visible)
                        {
                        SignalSource source = new SignalSource();
                        source.Init(x);
                        source.Run();
                        signalSources.Add(source);
                        Signals.Add(source);
                    }
                    });
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        public void Run()
        {
            // Both loops are started on the thread pool and not awaited; Run returns at once, and
            // exceptions escaping them are not observed here.
            Task.Run(() => { fLR.Run(); });
            Task.Run(UpData);
        }
        #endregion

        #region IModule

        /// <summary>
        /// Runs forever. Each pass drains every queued frame, then refreshes StateValue, then
        /// yields for about a millisecond. Per-frame exceptions are logged and skipped, so one bad
        /// frame does not end the loop.
        /// </summary>
        private async Task UpData()
        {
            while (true)
            {
                while (fLR.FrameQueue.TryDequeue(out FLRDataFrame frame))
                {
                    try
                    {
                        if (frame.DataType == DataType.DATA2D)
                        {
                            for (int i = 0; i < frame.Data.Count; i++)
                            {
                                // Entry i of a 2D frame goes to the source whose ChannelID is i.
                                // With three entries and sources only for channels 0 and 2, entry
                                // 1 is dropped.
                                SignalSource source = signalSources.FirstOrDefault(y => y.SignalProcessorCfg.ChannelID == i);
                                if (source != null)
                                {
                                    source.AddValue(frame.Data[i]);
                                }
                            }
                        }
                        else if (frame.DataType == DataType.DATA3D)
                        {
                            data_3D.Add(frame);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
                // The detector's replies to the status polls become the values GetData serves.
                foreach (var (key, command) in new[] { ("激发波长", "AT+EXCIT"), ("发射波长", "AT+EMIT"), ("灯状态", "AT+LAMP") })
                {
                    // A reply that is missing or does not parse as a double leaves the previous
                    // value in place.
                    if (fLR.keyValuePairs.TryGetValue(command, out string text) && double.TryParse(text, out double sV))
                    {
                        StateValue[key] = sV;
                    }
                }
                await Task.Delay(1);
            }
        }

        /// <summary>
        /// Data ranges are not supported; every call reports failure.
        /// </summary>
        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public void SetModules(List<IModule> modules)
        {
            return;
        }
        #endregion

        #region 方法


        /// <summary>
        /// Sends only when a parameter named "3D扫描使能" holds the bool true; otherwise nothing is
        /// queued but the result is still true. For each Sub 1 to 7, a value is written only when
        /// exactly one supplied parameter matches that Sub's name. A missing or duplicated name
        /// drops that field and shifts the later ones left.
        /// </summary>
        public bool FLR3DMETHOD(APUSPDAModule.PluginBind.PluginMtdItem pluginMtdItem, MtdValue value)
        {
            try
            {
                if (value.Params.Any(x => { return x.Name == "3D扫描使能" && (x.Value is bool s3d && s3d) ; }))
                {
                    string command = "AT+3DMETHOD=";
                    for (int i = 1; i < 8; i++)
                    {
                        var pluginParams = pluginMtdItem.Params.FindAll(x => x.Sub == i);
                        if (pluginParams.Count > 0)
                        {
                            var matches =  value.Params.FindAll(x => pluginParams.Any(y => y.Name == x.Name));
                            if (matches.Count == 1)
                            {
                                command += $"{matches[0].Value},";                            
                            }
                        }
                    }
                    // Drops the comma after the last field, e.g. "AT+3DMETHOD=1,0,0,0,1,1,1".
                    command = command.TrimEnd(',');
                    fLR.send.Enqueue(command);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }


        /// <summary>
        /// The lamp and base-zero commands are queued ahead of the method command. SingleOrDefault
        /// throws if a name appears twice, and the catch then logs it and returns false before
        /// anything else is queued.
        /// </summary>
        public bool FLR2DMETHOD(APUSPDAModule.PluginBind.PluginMtdItem pluginMtdItem, MtdValue value)
        {
            try
            {
                {
                    var lam = value.Params.SingleOrDefault(x => x.Name == "灯开启");
                    if (lam != null)
                    {
                        if (lam.Value is bool s)
                        {
                            LAMP(s);
                        }
                    }
                }
                {
                    bool basezero = false;
                    var autoZero = value.Params.SingleOrDefault(x => x.Name == "自动归零");
                    if (autoZero != null)
                    {
                        if (autoZero.Value is bool s)
                        {
                            basezero = s;
                        }
                    }
                    if (basezero)
                    {

                        BASEZERO();
                    }
                }

                string command = "AT+2DMETHOD=";
                // Subs 0 and 1 are handled above. Subs 2 to 6 are single scalar fields and Subs 7
                // to 10 are the four channel groups.
                for (int i = 2; i < 11; i++)
                {
                    var pluginParams = pluginMtdItem.Params.FindAll(x => x.Sub == i);
                    if (pluginParams.Count == 1)
                    {
                        // A supplied value wins. A missing "通道数" is computed from the channel
                        // flags, and any other missing field falls back to its default.
                        var val = value.Params.FirstOrDefault(x => x.Name == pluginParams[0].Name);
                        if (val != null)
                        {
                            command += $"{val.Value},";
                        }
                        else if (pluginParams[0].Name == "通道数")
                        {
                            // Counts supplied parameters whose name starts with "通道" and hold
                            // true. With 通道1 and 通道3 on, this writes 2.
                            int v = value.Params.Count(y => y.Name.StartsWith("通道") && y.Value is bool bs && bs != false);
                            command += $"{v},";
                        }
                        else
                        {
                            command += $"{pluginParams[0].Defvalue},";
                        }
                    }
                    else if (pluginParams.Count >= 3)
                    {

                        // Builds one brace-wrapped group from the channel flag and its two
                        // wavelengths. Wavelengths are written only after the flag has set enable,
                        // and 0 is written otherwise. Channel 2 on with 350 and 450 gives
                        // "{True,350,450}", and a channel that is off gives "{False,0,0}".
                        string str = "";
                        bool enable = false;
                        pluginParams.ForEach(x =>
                        {
                            var val = value.Params.FirstOrDefault(f => f.Name == x.Name);
                            if (val != null && val.Name.StartsWith("通道"))
                            {
                                // A flag value that is not a bool throws here, so the whole method
                                // fails and nothing is queued.
                                enable = (bool)val.Value;
                                str += $"{val.Value},";
                                var mat = System.Text.RegularExpressions.Regex.Match(val.Name, @"\d+");
                                // Visibility is only tracked while someone is subscribed to
                                // SignalListChanged. The event fires only when visibility actually
                                // changes, so repeated sends do not add or remove a display twice. A
                                // channel with no configured source changes no display.
                                if (SignalListChanged != null && mat != null && mat.Success)
                                {
                                    // The digits in the name give the channel number, one above
                                    // ChannelID: "通道3" matches ChannelID 2. Two sources with the
                                    // same ChannelID make SingleOrDefault throw.
                                    var source = signalSources.SingleOrDefault(b => b.SignalProcessorCfg.ChannelID + 1 == int.Parse(mat.Value));
                                    if (enable && source?.Visible == false)
                                    {
                                        // The event fires before Visible is updated, so handlers
                                        // still see the old visibility.
                                        SignalListChanged(this, ListChangedType.ItemAdded, source);
                                        source.Visible = true;
                                    }
                                    else if (!enable && source?.Visible == true)
                                    {
                                        SignalListChanged(this, ListChangedType.ItemDeleted, source);
                                        source.Visible = false;
                                    }
                                }
                            }
                            else if (val != null && enable)
                            {
                                str += $"{val.Value},";
                            }
                            else
                            {
                                str += "0,";
                            }
                        });
                        str = str.TrimEnd(',');
                        // Doubled braces emit literal braces, giving e.g.
                        // "AT+2DMETHOD=f,gain,tc,unit,n,{...},{...},{...},{...}".
                        command += $"{{{str}}},";
                    }
                }
                command = command.TrimEnd(',');
                fLR.send.Enqueue(command);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }


        /// <summary>
        /// A "记录数据" value starts or stops 3D recording, and then dispatch by name still runs. If
        /// "开关状态" is missing, reading Value throws, and the result is logged and false. The result
        /// is the matched method's own result, or false when no item has that name or it has no
        /// command builder.
        /// </summary>
        public bool SetMtdValue(MtdValue value)
        {
            try
            {
                if (value.Name == "记录数据")
                {
                    var en = Convert.ToBoolean(value.Params.SingleOrDefault(x => x.Name == "开关状态").Value);
                    if (en)
                    {
                        data_3D.RecordData();
                    }
                    else
                    {
                        data_3D.StopRecording();
                    }
                }

                var pluginMtdItem = PluginBind.PluginMtdItems.SingleOrDefault(x => x.Name == value.Name);
                if (pluginMtdItem != null)
                {
                    if (pluginMtdItem.GetCommand != null)
                    {
                        return pluginMtdItem.GetCommand(pluginMtdItem, value);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Fails when no method item has the value's name. Each wavelength counts only when its
        /// "采集波长" flag is true; otherwise it stays 0. With w1=0 and w2=0 the call warns and returns
        /// false, while w1=0 and w2=254 passes. When "自动基线归零" is supplied, its flag is applied to
        /// every signal source.
        /// </summary>
        private bool SetPluginMtdItems(MtdValue value)
        {
            var pluginMtdItem = PluginBind.PluginMtdItems.FirstOrDefault(x => x.Name == value.Name);
            if (pluginMtdItem != null)
            {
                var p1 = value.Params.FirstOrDefault(x => x.Name == "采集波长1");
                int w1 = 0;
                if (p1 != null && Convert.ToBoolean(p1.Value))
                {
                    var wv = value.Params.FirstOrDefault(x => x.Name == "波长1");
                    if (wv != null)
                    {
                        w1 = Convert.ToInt32(wv.Value);
                    }
                }
                var p2 = value.Params.FirstOrDefault(x => x.Name == "采集波长2");
                int w2 = 0;
                if (p2 != null && Convert.ToBoolean(p2.Value))
                {
                    var wv = value.Params.FirstOrDefault(x => x.Name == "波长2");
                    if (wv != null)
                    {
                        w2 = Convert.ToInt32(wv.Value);
                    }
                }
                if (w1 < 190 && w2 == 0)
                {
                    Log.Warn("波长设置失败!");
                    return false;
                }
                var p3 = value.Params.FirstOrDefault(x => x.Name == "采集波长3");
                int w3 = 0;
                if (p3 != null && Convert.ToBoolean(p3.Value))
                {
                    var wv = value.Params.FirstOrDefault(x => x.Name == "波长3");
                    if (wv != null)
                    {
                        w3 = Convert.ToInt32(wv.Value);
                    }
                }
                var auto = value.Params.FirstOrDefault(x => x.Name == "自动基线归零");
                if (auto != null)
                {
                    bool autoBaseLine = PelteTor.Common.AConvert.ToBoolean(auto.Value);
                    SetSignalSourceBaseLine(autoBaseLine);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each command helper only queues a string; fLR's own loop is what transmits it.
        /// </summary>
        public void GAIN(double value)
        {
            fLR.send.Enqueue($"AT+GAIN={value}");
        }


        public void EXCIT(double value)
        {
            fLR.send.Enqueue($"AT+EXCIT={value}");
        }


        public void EMIT(double value)
        {
            fLR.send.Enqueue($"AT+EMIT={value}");
        }


        /// <summary>
        /// The bool maps to 1 for true and 0 for false in the command.
        /// </summary>
        public void SHUTTER(bool value)
        {
            if (value)
                fLR.send.Enqueue("AT+SHUTTER=1");
            else
                fLR.send.Enqueue("AT+SHUTTER=0");
        }

        public void STOP()
        {
            fLR.send.Enqueue("AT+STOP");
        }

        public void RESET()
        {
            fLR.send.Enqueue("AT+RESET");
        }


        public void LAMP(bool value)
        {
            if (value)
                fLR.send.Enqueue("AT+LAMP=1");
            else
                fLR.send.Enqueue("AT+LAMP=0");
        }


        public void BASEZERO()
        {
            fLR.send.Enqueue("AT+BASEZERO");
        }
        #endregion

        /// <summary>
        /// Applies to every source created at Init, that is, only channels whose config was
        /// visible.
        /// </summary>
        public void SetSignalSourceBaseLine(bool value)
        {
            signalSources.ForEach(s =>
            {
                s.SetBaseLine(value);
            });
        }

        /// <summary>
        /// Filled with 3D frames by UpData, switched by "记录数据" in SetMtdValue, and saved by
        /// SetRunState on STOP.
        /// </summary>
        private Data_3D data_3D = new Data_3D();
        /// <summary>
        /// A fixed view list that GetDeviceView returns as the same instance on every call.
        /// </summary>
        private DataDef.ViewState _deviceView = new DataDef.ViewState
        {
            ViewList = new List<DataDef.ViewItem>
            {
                new DataDef.ViewItem
                {
                    name="FLR",
                    mString=@"/Plugins/PluginGARVIVEL/flr.vsdu.json"
                }
            }
        };
        public DataDef.ViewState GetDeviceViewCfg()
        {
            // Reads the XML under the application root on every call, so no result is cached.
            return PelteTor.Common.mConfig.XmlRead<PelteTor.DataDef.ViewState>(PelteTor.Common.mConfig.GetRootPath() + @"/Plugins/PluginGARVIVEL/ViewSysStruct.xml", true);
        }
        public DataDef.ViewState GetDeviceView()
        {
            return _deviceView;
        }
        public DataDef.ViewState GetMtdView()
        {
            return PluginBind.GetMtdView();
        }

        public List<string> GetDataGroups()
        {
            return new List<string> { "FLR" };
        }

        /// <summary>
        /// Only STOP has an effect: it stops recording before saving, so the save sees the final
        /// recorded data.
        /// </summary>
        public void SetRunState(RUNState state)
        {
            switch (state)
            {
                case RUNState.BUILD:
                    break;
                case RUNState.PAUSE:
                    break;
                case RUNState.RUN:
                    break;
                case RUNState.STOP:
                    data_3D.StopRecording();
                    data_3D.Save();
                    break;
                default:
                    break;
            }
        }
    }
}
