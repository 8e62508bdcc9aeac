/*
 * Starts the reporting process by wiring a controller, an HTTP data source and a renderer to one
 * log4net logger. It then fills their settings from the command-line arguments and starts a
 * Windows Forms message loop.
 */
using log4net;
using System;
using System.Windows.Forms;
using XlReport.Report;

[assembly: log4net.Config.XmlConfigurator(ConfigFile = "log4net.config")]

namespace XlReport
{
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Log is assigned to the static XlController.Log before the controller is constructed.
            XlController.Log = log;
            XlController ctrl = new XlController();
            HttpXlDataSource dataSrc = new HttpXlDataSource() { Log = log };
            ctrl.XlDataSource = dataSrc;
            ctrl.XlRender = new XlRender() { Log = log };
            ctrl.MainForm = ctrl.XlRender;

            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the executable path, so a length of 1 means no options were given, and
            // the error is logged and the process exits.
            if (1 >= args.Length) {
                log.Error("缺少参数");
                return;
            }
            // Each option is matched by prefix with its value attached directly, so -port8080 sets
            // Port to 8080 and -clientabc sets ClientId to abc. Unmatched arguments, including the
            // executable path, are ignored, and a repeated option keeps its last value.
            foreach (string arg in args) {
                if (arg.StartsWith("-port")) {
                    dataSrc.Port = int.Parse(arg.Substring("-port".Length));
                } else if (arg.StartsWith("-client")) {
                    dataSrc.ClientId = arg.Substring("-client".Length);
                } else if (arg.StartsWith("-processId")) {
                    ctrl.ParentProcessId = int.Parse(arg.Substring("-processId".Length));
                } else if (arg.StartsWith("-mutexName")) {
                    ctrl.MutexName = arg.Substring("-mutexName".Length);
                } else if (arg.StartsWith("-inEventName")) {
                    // The in event name goes to WriteEventName and the out event name to
                    // ReadEventName.
                    ctrl.WriteEventName = arg.Substring("-inEventName".Length);
                } else if (arg.StartsWith("-outEventName")) {
                    ctrl.ReadEventName = arg.Substring("-outEventName".Length);
                } else if (arg.StartsWith("-sharedMemoryName")) {
                    ctrl.SharedMemoryName = arg.Substring("-sharedMemoryName".Length);
                }
            }

            ctrl.Start();
            // With no form passed, Run keeps the message loop going until the application thread
            // is told to exit.
            Application.Run();
        }
        
    }
}
