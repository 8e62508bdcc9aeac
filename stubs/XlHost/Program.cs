// Stand-in for the parent program that starts XlReport. It makes the shared memory, the mutex and the
// two named events, serves the reports of a folder over HTTP as the parent's report service does,
// runs XlReport.exe's own entry point in this process (under Mono, named shared memory and mutexes do
// not reach another process), shows the window whose handle XlReport sends, and then sends each line
// of its standard input to XlReport as one command.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace XlHost
{
    static class Program
    {
        private const uint Timeout = 120000;
        private static readonly string[] FileSuffixes = { ".template.xlsx", ".render.xlsx", ".templatefill.json", ".fill.json" };
        private static MemoryMappedFile memory;
        private static Mutex mutex;

        [DllImport("Kernel32.DLL")]
        private static extern IntPtr CreateEventA(IntPtr attributes, bool manualReset, bool initialState, string name);
        [DllImport("Kernel32.DLL")]
        private static extern bool SetEvent(IntPtr hEvent);
        [DllImport("Kernel32.DLL")]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
        [DllImport("libc")]
        private static extern void _exit(int status);

        /// <summary>
        /// Ends the process without Mono's shutdown, which aborts XlReport's listener thread inside
        /// its event wait and at times crashes the runtime.
        /// </summary>
        private static void End(int status)
        {
            Console.Out.Flush();
            _exit(status);
        }

        /// <summary>
        /// Options are glued to their value, as XlReport reads them: "-port8080".
        /// </summary>
        private static string Option(string[] args, string name)
        {
            return args.First(arg => arg.StartsWith(name)).Substring(name.Length);
        }

        [STAThread]
        static void Main(string[] args)
        {
            string data = Option(args, "-data");
            memory = MemoryMappedFile.CreateNew(Option(args, "-sharedMemoryName"), 1 << 16);
            mutex = new Mutex(false, Option(args, "-mutexName"));
            IntPtr inEvent = CreateEventA(IntPtr.Zero, false, false, Option(args, "-inEventName"));
            IntPtr outEvent = CreateEventA(IntPtr.Zero, false, false, Option(args, "-outEventName"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + Option(args, "-port") + "/");
            listener.Start();
            new Thread(() => {
                while (true) {
                    Serve(listener.GetContext(), data);
                }
            }) { IsBackground = true }.Start();
            new Thread(() => Talk(inEvent, outEvent)) { IsBackground = true }.Start();
            // XlReport reads this process's command line, and runs until Talk ends the process.
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XlReport.exe"));
        }

        private static void Talk(IntPtr inEvent, IntPtr outEvent)
        {
            if (WaitForSingleObject(inEvent, Timeout) != 0) {
                Console.WriteLine("no window handle came");
                End(1);
            }
            JObject handle = JObject.Parse(Read());
            Console.WriteLine(handle.ToString(Newtonsoft.Json.Formatting.None));
            // The real parent embeds the window; showing it is what the stand-in does instead.
            Control window = Control.FromHandle(new IntPtr((long)handle["HWND"]));
            window.Invoke(new Action(window.Show));
            string line;
            while ((line = Console.ReadLine()) != null) {
                if (line.Trim().Length == 0) {
                    continue;
                }
                Write(line);
                SetEvent(outEvent);
                Console.WriteLine((WaitForSingleObject(inEvent, Timeout) == 0 ? "handled: " : "no answer: ") + line);
            }
            End(0);
        }

        /// <summary>
        /// The shared memory holds a 4-byte length, then that many bytes of UTF-8 JSON.
        /// </summary>
        private static string Read()
        {
            using (MemoryMappedViewStream view = memory.CreateViewStream()) {
                BinaryReader reader = new BinaryReader(view);
                mutex.WaitOne();
                byte[] text = reader.ReadBytes(reader.ReadInt32());
                mutex.ReleaseMutex();
                return Encoding.UTF8.GetString(text);
            }
        }

        private static void Write(string text)
        {
            using (MemoryMappedViewStream view = memory.CreateViewStream()) {
                BinaryWriter writer = new BinaryWriter(view);
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                mutex.WaitOne();
                writer.Write(bytes.Length);
                writer.Write(bytes);
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// The report service: reqType 5 lists every report of reports.json and 6 the checked ones;
        /// 1 to 4 get (GET) or store (POST) a report's template, render, template fill data or fill data.
        /// </summary>
        private static void Serve(HttpListenerContext context, string data)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            int reqType = int.Parse(request.QueryString["reqType"]);
            byte[] body = null;
            if (reqType >= 5) {
                JArray reports = JArray.Parse(File.ReadAllText(Path.Combine(data, "reports.json")));
                body = Encoding.UTF8.GetBytes(new JArray(reports
                    .Where(report => reqType == 5 || (bool?)report["Checked"] == true)
                    .Select(report => new JObject { ["Name"] = report["Name"], ["RptId"] = report["RptId"] })).ToString());
            } else {
                string file = Path.Combine(data, request.QueryString["reportId"] + FileSuffixes[reqType - 1]);
                if (request.HttpMethod == "POST") {
                    using (FileStream stored = File.Create(file)) {
                        request.InputStream.CopyTo(stored);
                    }
                } else if (File.Exists(file)) {
                    body = File.ReadAllBytes(file);
                } else {
                    response.StatusCode = 404;
                }
            }
            if (body != null) {
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }
    }
}
