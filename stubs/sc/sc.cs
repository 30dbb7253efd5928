// Stand-in for Windows' sc.exe (service control), which Linux lacks. It does
// `sc start|stop|query <name>` through the service manager stand-in
// (ServiceProcess/ServiceController.cs), prints Windows-like SERVICE_NAME / STATE lines and
// exits with the Windows error code: 0 ok, 1060 no such service, 1056 already running,
// 1062 not started, 1639 bad command line. The program's RestartService calls it.
using System;
using System.ComponentModel;
using System.ServiceProcess;

static class Sc
{
    static int Main(string[] args)
    {
        // Accepts only start, stop and query with exactly one service name; the real sc.exe takes
        // many more commands and options.
        if (args.Length != 2 || (args[0] != "start" && args[0] != "stop" && args[0] != "query"))
        {
            Console.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the\n        Service Control Manager and services.\nUSAGE:\n        sc <start|stop|query> [service name]");
            return 1639;
        }
        string cmd = args[0], name = args[1];
        string op = cmd == "start" ? "StartService" : cmd == "stop" ? "ControlService" : "EnumQueryServicesStatus";
        try
        {
            using (var sc = new ServiceController(name))
            {
                if (cmd == "start") sc.Start();
                else if (cmd == "stop") sc.Stop();
                Print(name, sc.Status);
            }
            return 0;
        }
        catch (InvalidOperationException e)
        {
            var w = e.InnerException as Win32Exception;
            int code = w != null ? w.NativeErrorCode : 1;
            string text = w != null ? w.Message : e.Message;
            Console.WriteLine("[SC] " + (code == 1060 ? op + ":OpenService" : op) + " FAILED " + code + ":");
            Console.WriteLine();
            Console.WriteLine(text);
            Console.WriteLine();
            return code;
        }
    }

    static void Print(string name, ServiceControllerStatus st)
    {
        bool running = st == ServiceControllerStatus.Running;
        Console.WriteLine();
        Console.WriteLine("SERVICE_NAME: " + name);
        // TYPE, both exit codes, CHECKPOINT and WAIT_HINT are fixed here, whereas the real sc.exe
        // reports the service's actual values.
        Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
        Console.WriteLine("        STATE              : " + (int)st + "  " + StateName(st));
        Console.WriteLine("                                (" + (running ? "STOPPABLE" : "NOT_STOPPABLE") + ", NOT_PAUSABLE, " + (running ? "ACCEPTS_SHUTDOWN" : "IGNORES_SHUTDOWN") + ")");
        Console.WriteLine("        WIN32_EXIT_CODE    : 0  (0x0)");
        Console.WriteLine("        SERVICE_EXIT_CODE  : 0  (0x0)");
        Console.WriteLine("        CHECKPOINT         : 0x0");
        Console.WriteLine("        WAIT_HINT          : 0x0");
    }

    static string StateName(ServiceControllerStatus st)
    {
        switch (st)
        {
            case ServiceControllerStatus.Stopped: return "STOPPED";
            case ServiceControllerStatus.StartPending: return "START_PENDING";
            case ServiceControllerStatus.StopPending: return "STOP_PENDING";
            case ServiceControllerStatus.Running: return "RUNNING";
            case ServiceControllerStatus.ContinuePending: return "CONTINUE_PENDING";
            case ServiceControllerStatus.PausePending: return "PAUSE_PENDING";
            default: return "PAUSED";
        }
    }
}
