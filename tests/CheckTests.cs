using System.IO;
using Xunit;

namespace TalsaNix.Tests
{
    // J5: the connection check against the stand-in's network.
    [Collection("program")]
    public class CheckTests
    {
        const string Lab = "8f3a61c0d2e40001";

        static void Network(bool moon)
        {
            Zt.Fresh();
            Zt.Controller(Lab + " lab 127.0.10.9/29");
            // a1b2c3d4e7 is listed twice, once RELAY at 4 ms and once DIRECT at 5 ms, to test how
            // duplicate peers are merged; the PLANET line is counted apart from the devices.
            Zt.Peers("a1b2c3d4e5 LEAF 3 DIRECT 127.0.10.10/9993", "a1b2c3d4e6 LEAF 80 RELAY -",
                     "a1b2c3d4e7 LEAF 4 RELAY 127.0.10.12/9993", "a1b2c3d4e7 LEAF 5 DIRECT 127.0.10.12/9993",
                     "62f865ae71 PLANET 40 DIRECT 127.0.0.9/9993");
            // The moon goes into moons.d before Restart because the service reads that folder only
            // when it starts.
            if (moon) Zt.MakeMoon(Path.Combine(Env.ZtData, "moons.d"), "000000c0ffee1234", "127.0.0.1");
            Zt.Restart();
            Zt.Cli("join " + Lab);
        }

        [Fact]
        public void CheckSplitsPeersAndCallsTheHolePunchWithAMoon()
        {
            Network(true);
            using (var app = App.Start("-net", Lab))
            {
                app.Click("_btnCheck");
                // Waiting for _checking first keeps Idle from seeing "not checking" before the
                // click has taken effect.
                app.WaitFor(() => app.Get<bool>("_checking"), 10000, "check start");
                app.Idle();
                string log = app.LogText;
                Assert.Contains("本机节点：" + Zt.Cli("info").Split(' ')[2], log);
                Assert.Contains("按ZeroTier 配置里的地址", log);
                // the /29 holds 6 hosts; all but this node's own address answer
                Assert.Contains("正在扫网段，共 6 个地址", log);
                Assert.Contains("诊断：段内 ping 通 5 个地址", log);
                // one row per peer: the DIRECT path of a1b2c3d4e7 wins over its RELAY one
                Assert.Contains("[打洞成功] a1b2c3d4e5 LEAF 3ms 127.0.10.10/9993", log);
                Assert.Contains("[打洞成功] a1b2c3d4e7 LEAF 5ms 127.0.10.12/9993", log);
                Assert.Contains("[走中继] a1b2c3d4e6 LEAF 80ms", log);
                Assert.Contains("[打洞成功] c0ffee1234 MOON", log);
                // Three devices remain once a1b2c3d4e7's two rows become one: e5 and e7 are direct
                // (2), e6 is relayed (1).
                Assert.Contains("汇总：设备 3 台，打洞成功 2 台，走中继 1 台（另有 moon 1 个、planet 1 个）", log);
                Assert.Equal("连接检查完成：打洞成功 2 台，走中继 1 台", app.Status);
            }
        }

        [Fact]
        public void CheckWithoutAMoonSaysNoHolePunch()
        {
            Network(false);
            using (var app = App.Start("-net", Lab))
            {
                app.Click("_btnCheck");
                app.WaitFor(() => app.Get<bool>("_checking"), 10000, "check start");
                app.Idle();
                // With no moon in moons.d, the check reports that no moon is loaded and marks
                // peers as not going through a moon.
                Assert.Contains("结论：本机还没加载任何 moon", app.LogText);
                Assert.Contains("[没走moon] a1b2c3d4e5", app.LogText);
                Assert.StartsWith("连接检查：本机还没加载任何 moon", app.Status);
            }
        }
    }
}
