// Stands in for the chromatography workstation (a stand-in, not the workstation): loads the
// plug-in with its shipped config, shows its signals and passes typed commands to it.
using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Keys read by the data command through GetData; the tests show 激发波长 following AT+EXCIT
        /// replies and 灯状态 following AT+LAMP replies.
        /// </summary>
        private static readonly string[] statusNames = { "激发波长", "发射波长", "灯状态" };

        public static int Main()
        {
            var module = new GARVIVEL();
            string sysCfg = mConfig.GetRootPath() + "/Plugins/PluginGARVIVEL/SysCfg.xml";
            // The second argument is passed empty. On failure the process exits with code 1 before
            // anything is subscribed or run.
            if (!module.Init(sysCfg, ""))
            {
                Console.WriteLine($"Init failed: {sysCfg}");
                return 1;
            }
            // Handlers are attached before Run, so they are already in place when the module
            // starts producing windows.
            module.Signals.ForEach(s => s.SignalReceived += ShowWindow);
            // For example, a 2D method that switches a channel off reports ItemDeleted for that
            // channel's source.
            module.SignalListChanged += (sources, change, signal) => Console.WriteLine($"{change}: {signal.SignalName}");
            module.Run();
            Console.WriteLine("Commands: items, view, set <item> <param>=<value> ..., GAIN|EXCIT|EMIT|SHUTTER|LAMP|SetSignalSourceBaseLine <value>, STOP, RESET, BASEZERO, data, faults, run BUILD|PAUSE|RUN|STOP, quit");
            string line;
            // The loop ends at end of input, where ReadLine gives null, or on quit, which may
            // carry surrounding spaces.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // A bad command does not end the session. For example, GAIN with no value throws
                // from double.Parse(null), and only the message is printed.
                try
                {
                    // Empty entries are dropped, so "GAIN   5" still splits into GAIN and 5.
                    Execute(module, line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            // The plug-in's parser thread never ends, so the process is ended here.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Hidden signals print nothing. An empty Datas list prints 0 as its last value, through
        /// LastOrDefault.
        /// </summary>
        private static void ShowWindow(ISignalSource signal)
        {
            if (signal.Visible)
            {
                Console.WriteLine($"{signal.SignalName} {signal.BeginTime} {signal.Datas.Count} {signal.Datas.LastOrDefault()}");
            }
        }

        private static void Execute(GARVIVEL module, string[] words)
        {
            if (words.Length == 0)
            {
                return;
            }
            // A null arg makes every parsing case below throw. Main catches the exception and
            // prints it.
            string arg = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "items":
                    foreach (var item in module.GetMtdItems())
                    {
                        Console.WriteLine(item.Name);
                        item.Params.ForEach(p => Console.WriteLine($"  {p.Name} {p.Type} default={p.Defvalue} unit={p.Unit} range={p.MinValue}..{p.MaxValue}"));
                    }
                    break;
                case "view":
                    module.GetMtdView().BindList.ForEach(b => Console.WriteLine($"method {b.name}.{b.subname} -> {b.ctrlname}.{b.element}"));
                    module.GetDeviceView().ViewList.ForEach(v => Console.WriteLine($"device view {v.name} {v.mString}"));
                    // A null device view config skips the device bindings instead of throwing.
                    module.GetDeviceViewCfg()?.BindList.ForEach(b => Console.WriteLine($"device {b.name}.{b.subname} -> {b.ctrlname}.{b.element}"));
                    Console.WriteLine($"groups: {string.Join(", ", module.GetDataGroups())}");
                    module.GetErrorCfgs().ForEach(e => Console.WriteLine($"fault {e.ModuleId}/{e.ErrorId}"));
                    Console.WriteLine($"{module.GetName()} {module.GetVersion()}");
                    break;
                case "set":
                    var value = new MtdValue { Name = arg };
                    // Each word is split at its first '=' only, so "a=b=c" sets a to "b=c". A word
                    // with no '=' throws IndexOutOfRangeException at pair[1].
                    foreach (var pair in words.Skip(2).Select(w => w.Split('=', 2)))
                    {
                        value.Params.Add(new MtdValue.ParamValue { Name = pair[0], Value = Parse(pair[1]) });
                    }
                    Console.WriteLine($"SetMtdValue: {module.SetMtdValue(value)}");
                    break;
                case "GAIN":
                    // The invariant culture makes "0.5" parse the same whatever the machine's
                    // locale is.
                    module.GAIN(double.Parse(arg, CultureInfo.InvariantCulture));
                    break;
                case "EXCIT":
                    module.EXCIT(double.Parse(arg, CultureInfo.InvariantCulture));
                    break;
                case "EMIT":
                    module.EMIT(double.Parse(arg, CultureInfo.InvariantCulture));
                    break;
                case "SHUTTER":
                    // bool.Parse ignores case and accepts only true and false, so "1" throws.
                    module.SHUTTER(bool.Parse(arg));
                    break;
                case "LAMP":
                    module.LAMP(bool.Parse(arg));
                    break;
                case "SetSignalSourceBaseLine":
                    module.SetSignalSourceBaseLine(bool.Parse(arg));
                    break;
                case "STOP":
                    module.STOP();
                    break;
                case "RESET":
                    module.RESET();
                    break;
                case "BASEZERO":
                    module.BASEZERO();
                    break;
                case "data":
                    Console.WriteLine($"state: {module.GetState()}");
                    foreach (string name in statusNames)
                    {
                        var data = module.GetData(name);
                        Console.WriteLine($"{data.Name} = {data.Value} ({data.State})");
                    }
                    break;
                case "faults":
                    // Lists every fault in the shared ErrorHandler instance, including faults
                    // raised by other modules.
                    ErrorHandler.GetInstance().Status.ForEach(s => Console.WriteLine($"fault {s.Cfg.ModuleId}/{s.Cfg.ErrorId}"));
                    break;
                case "run":
                    // Enum.Parse is case-sensitive and also accepts a number, so "2" selects RUN.
                    module.SetRunState(Enum.Parse<RUNState>(arg));
                    Console.WriteLine($"run state {arg} set");
                    break;
                default:
                    Console.WriteLine($"unknown command: {words[0]}");
                    break;
            }
        }

        /// <summary>
        /// true and false become bool, numbers double, anything else stays text.
        /// </summary>
        private static object Parse(string text)
        {
            // Checking bool first keeps "true" from staying text. "1" becomes the double 1, not
            // true. "1e3" becomes 1000, while "1,000" stays text, because NumberStyles.Float
            // allows no thousands separator.
            if (bool.TryParse(text, out bool b))
            {
                return b;
            }
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                return d;
            }
            return text;
        }
    }
}
