using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TalsaNix.Tests
{
    [Collection("program")]
    public class UninstallTests
    {
        // J15: with both dialogs answered the service is stopped and ZeroTier removed by its
        // product code; the tool's own data folder goes too.
        [Fact]
        public void UninstallRemovesZeroTierAndTheToolsData()
        {
            Zt.Fresh();
            Zt.Controller("8f3a61c0d2e40001 lab 127.0.10.9/29");
            Zt.Cli("join 8f3a61c0d2e40001");
            using (var app = App.Start())
            {
                Assert.True(File.Exists(Path.Combine(Env.ToolDir, "params.txt")));
                // Once the run ends, the detection would put 「未检测到 ZeroTier One…」 over the
                // final status before it is read.
                app.StopDetection();
                app.Click("_btnUninstall");
                app.Answer("一键卸载", DialogResult.OK);
                Assert.StartsWith("卸载完成。", app.Answer("一键卸载", DialogResult.OK, 60000));
                app.Idle();
                Assert.Contains("卸载 ZeroTier（MSI 产品码 {", app.LogText);
                Assert.Contains("ZeroTier 已卸载干净", app.LogText);
                Assert.False(Directory.Exists(Env.ZtData));
                Assert.False(Directory.Exists(Env.InstallDir));
                Assert.False(Directory.Exists(Env.ToolDir));
                string o;
                Assert.NotEqual(0, Env.Run("sc.exe", "query ZeroTierOneService", out o));
                Assert.Equal("卸载完成", app.Status);
            }
        }
    }
}
