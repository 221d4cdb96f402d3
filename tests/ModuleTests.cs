/*
 * Checks the GARVIVEL module by calling Init first with either a config path that does not exist
 * yet or the shipped config, then reading back the defaults, the signal count, and the device and
 * method view bindings.
 */
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Modules.Tests
{
    public class ModuleTests
    {
        private static string MissingConfig()
        {
            // The GUID gives each call a new directory, so the file never exists yet and no two
            // tests share one.
            return Path.Combine(Path.GetTempPath(), $"flr-{Guid.NewGuid()}", "SysCfg.xml");
        }

        [Fact]
        public void FirstStartWritesTheDefaultConfig()
        {
            string cfg = MissingConfig();
            // Init returns false for the missing file, yet the next read finds port 8080, so the
            // default config is written to that path.
            Assert.False(new GARVIVEL().Init(cfg, ""));
            Assert.Equal(8080, mConfig.XmlRead<FLRCfg>(cfg, true).Port);
        }

        [Fact]
        public void TheShippedConfigLoadsFourChannelsAndTheDeviceView()
        {
            var module = new GARVIVEL();
            Assert.True(module.Init(mConfig.GetRootPath() + "/Plugins/PluginGARVIVEL/SysCfg.xml", ""));
            Assert.Equal(4, module.Signals.Count);

            // Each binding names a status value that GetData serves.
            var bind = module.GetDeviceViewCfg().BindList;
            Assert.Equal(new[] { "激发波长", "发射波长", "灯状态" }, bind.Select(x => x.subname));
            Assert.All(bind, x => Assert.NotNull(module.GetData(x.subname)));
        }

        [Fact]
        public void MethodItemsShowOnlyVisibleParameters()
        {
            var module = new GARVIVEL();
            module.Init(MissingConfig(), "");

            var flr2d = module.GetMtdItems().Single(x => x.Name == "FLR方法2D");
            // "通道数" is left out of the params and the bindings, while "通道1" stays.
            Assert.DoesNotContain(flr2d.Params, x => x.Name == "通道数");
            Assert.Contains(flr2d.Params, x => x.Name == "通道1");

            var bind = module.GetMtdView().BindList;
            Assert.DoesNotContain(bind, x => x.subname == "通道数");
            Assert.Equal("Checked", bind.First(x => x.subname == "灯开启").element);
            Assert.Equal("Text", bind.First(x => x.subname == "频率").element);
        }
    }
}
