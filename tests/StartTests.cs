using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TalsaNix.Tests
{
    [Collection("program")]
    public class StartTests
    {
        // J1 on a machine without ZeroTier: Program.Main opens the window, the first detection
        // fills the grid, the sub-line and the home guide, and the main button offers the install.
        [Fact]
        public void StartsAndShowsAMachineWithoutZeroTier()
        {
            Zt.Remove();
            using (var app = App.Start())
            {
                Assert.Equal("未安装（没找到程序）", app.Val(0));
                Assert.Equal("未安装", app.Val(2));
                Assert.Equal("未运行", app.Val(3));
                Assert.Contains("本机网络 未知", (string)app.Ui(() => app.Ctl<Label>("_sub").Text));
                Assert.Contains("当前状态", app.LogText);
                Assert.Contains("主按钮：安装 ZeroTier", app.LogText);
                Assert.True((bool)app.Ui(() => app.Ctl<Button>("_btnInstall").Visible));
                Assert.Equal("安装 ZeroTier", (string)app.Ui(() => app.Ctl<Button>("_btnInstall").Text));
                Assert.StartsWith("未检测到 ZeroTier One", app.Status);
            }
        }
    }
}
