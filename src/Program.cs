using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TalsaNix
{
    static class Program
    {
        // EM_LINESCROLL 之类的窗口消息（日志框滚动用）
        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [STAThread]
        static void Main(string[] args)
        {
            // --applybundle <目标 exe> <新文件> <pid>：ApplySelfBytes 从临时副本启动的替换分支。
            // 等原进程退出（它锁着自己的 exe），用新文件替换目标，再把目标重新启动
            if (args.Length >= 4 && args[0] == "--applybundle")
            {
                try { Process.GetProcessById(int.Parse(args[3])).WaitForExit(30000); } catch { }
                for (int i = 0; i < 50; i++)
                {
                    try { File.Copy(args[2], args[1], true); File.Delete(args[2]); break; }
                    catch { Thread.Sleep(200); }
                }
                try { Process.Start(args[1]); } catch { }
                return;
            }
            // 自动开始开关：跟 LoadParams 读参数一个规矩（去掉开头的 - 或 /，不分大小写），例如 /auto
            bool autoStart = false;
            foreach (string a in args) if (a.TrimStart('-', '/').ToLower() == "auto") autoStart = true;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(autoStart, args));
        }
    }
}
