// Replaces the workstation's library PelteTor.Common (a stand-in): XML config files, the fault register
// and value conversion, as far as the plug-in uses them.
using System.Xml.Serialization;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Common
{
    public static class mConfig
    {
        /// <summary>
        /// The object read from path, or null when the file is missing or unreadable; log says
        /// whether that failure is logged.
        /// </summary>
        public static T XmlRead<T>(string path, bool log) where T : class
        {
            try
            {
                using var stream = File.OpenRead(path);
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            catch (Exception ex)
            {
                if (log)
                {
                    Log.Error(ex);
                }
            }
            return null;
        }

        public static void XmlWrite<T>(string path, T obj)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var stream = File.Create(path);
            new XmlSerializer(typeof(T)).Serialize(stream, obj);
        }

        public static string GetRootPath()
        {
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    public class ErrorStatus
    {
        public ErrorCfg Cfg { get; set; }
    }

    /// <summary>
    /// The faults raised by the modules, each held once.
    /// </summary>
    public class ErrorHandler
    {
        private static readonly ErrorHandler instance = new ErrorHandler();
        private readonly List<ErrorStatus> status = new List<ErrorStatus>();

        public static ErrorHandler GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// A copy of the raised faults, safe to enumerate while other threads raise or clear.
        /// </summary>
        public List<ErrorStatus> Status
        {
            get
            {
                lock (status)
                {
                    return status.ToList();
                }
            }
        }

        public void UpdateError(int moduleId, int errorId, bool raise = true)
        {
            lock (status)
            {
                status.RemoveAll(x => x.Cfg.ModuleId == moduleId && x.Cfg.ErrorId == errorId);
                if (raise)
                {
                    status.Add(new ErrorStatus { Cfg = new ErrorCfg { ModuleId = moduleId, ErrorId = errorId } });
                }
            }
        }
    }

    public static class AConvert
    {
        public static bool ToBoolean(object value)
        {
            return Convert.ToBoolean(value);
        }
    }
}
