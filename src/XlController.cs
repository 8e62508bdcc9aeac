/*
 * Runs a report process's link to a parent process through a named shared-memory block, a named
 * mutex and two named events. Start launches one thread that kills this process when the parent
 * exits and another that waits for command messages. The parent sends each command as a
 * length-prefixed UTF-8 JSON message, signals the read event, and waits on the write event.
 * Commands load, export, regenerate or save reports through the data source and the render
 * control. The static report id and template flag carry state from one command to the next. After
 * starting both threads, Start writes the main window handle back to the parent using the same
 * message format.
 */
using log4net;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace XlReport.Report {
    public class XlController {
        public IXlDataSource XlDataSource { get; set; }
        public XlRender XlRender { get; set; }
        public Form MainForm { get; set; }
        /// <summary>
        /// The default of -1 is not a valid process id, so GetProcessById throws ArgumentException
        /// and the parent watcher logs it and stops without watching.
        /// </summary>
        public int ParentProcessId { get; set; } = -1;
        /// <summary>
        /// Static, and set by the ChangeRpt command on the watcher thread, so later
        /// ExportRptToExcel, ReGenerateRpt and SaveDocument commands reuse the last report kind
        /// chosen.
        /// </summary>
        public static bool Template { get; set; }
        /// <summary>
        /// ReGenerateRpt clears this to null, after which SaveDocument does nothing until another
        /// ChangeRpt sets an id.
        /// </summary>
        public static string RptId { get; set; }
        public string MutexName { get; set; }
        public string WriteEventName { get; set; }
        public string ReadEventName { get; set; }
        public string SharedMemoryName { get; set; }

        private Thread ParentProcessWatcher = null;
        private Thread CtrlMsgWatcher = null;
        /// <summary>
        /// Blocks its thread until the given process ends, then kills the current process. A
        /// missing or invalid id surfaces as ArgumentException, which is only logged.
        /// </summary>
        private static void WaitParentProcessExit(dynamic processId) {
            try {
                Process.GetProcessById(processId).WaitForExit();
                var sb = new StringBuilder();
                sb.AppendFormat("父进程退出：processId={0}", processId);
                sb.Append("当前进程即将退出");
                Log.Info(sb);
                Process.GetCurrentProcess().Kill();
            } catch (ArgumentException e) {
                Log.Info(e);
            }
        }
        [DllImport("Kernel32.DLL", EntryPoint = "OpenEventA")]
        private static extern IntPtr OpenEvent(uint dwDesiredAccess, bool bInheritHandle, [MarshalAs(UnmanagedType.LPStr)] string lpName);
        [DllImport("Kernel32.DLL")]
        private static extern bool SetEvent(IntPtr hEvent);
        [DllImport("Kernel32.DLL")]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
        [DllImport("Kernel32.DLL")]
        private static extern bool CloseHandle(IntPtr hEvent);
        /// <summary>
        /// The argument is the anonymous object built in Start, read through dynamic member access.
        /// The loop reopens the read event on each pass, so the parent may create it late but must
        /// keep it alive. If opening fails, listening ends for good.
        /// </summary>
        private static void WaitCtrlMsg(dynamic obj) {
            while (true) {
                var hEvent = OpenEvent(0x1F0003, false, obj.ReadEventName);
                if (hEvent == IntPtr.Zero) {
                    var sb = new StringBuilder();
                    sb.AppendFormat("打开事件失败: {0}; 不再监听控制信号", obj);
                    Log.Warn(sb);
                    break;
                } else if (WaitForSingleObject(hEvent, 1000) == 0) {
                    Log.Info("收到控制信号");
                    using (var mmf = MemoryMappedFile.OpenExisting(obj.SharedMemoryName)) {
                        Log.Info("成功打开共享内存");
                        // A new view stream is made for each message, so reading always begins at
                        // offset 0, where the writer puts the length prefix.
                        using (var read = mmf.CreateViewStream()) {
                            using (var mutex = Mutex.OpenExisting(obj.MutexName)) {
                                Log.Info("等待互斥量");
                                mutex.WaitOne();

                                var prefix = new byte[4];
                                read.Read(prefix, 0, 4);
                                // For example, the bytes 0A 00 00 00 give a length of 10 on a
                                // little-endian machine, so 10 payload bytes follow the 4-byte
                                // prefix.
                                int length = BitConverter.ToInt32(prefix, 0);
                                // A negative length, or one that runs past the end of the view, is
                                // rejected. The write event is still signalled so the parent stops
                                // waiting, and the read handle is closed here because continue
                                // skips the close at the bottom of the loop.
                                if (length < 0 || length > read.Length - read.Position) {
                                    mutex.ReleaseMutex();
                                    Log.Warn("共享内存数据长度无效: " + length);
                                    IntPtr reply = OpenEvent(0x1F0003, false, obj.WriteEventName);
                                    SetEvent(reply);
                                    CloseHandle(reply);
                                    CloseHandle(hEvent);
                                    continue;
                                }
                                var payload = new byte[length];
                                read.Read(payload, 0, length);
                                // The mutex is released as soon as the bytes are copied, so the
                                // parent is not blocked while the command runs.
                                mutex.ReleaseMutex();
                                Log.Info("释放互斥量");
                                var text = Encoding.UTF8.GetString(payload, 0, payload.Length);
                                Log.Info(text);
                                // Errors from parsing or from running a command are only logged.
                                // Failures before this point, such as a missing shared memory
                                // block or mutex, are not caught in this method.
                                try {
                                    dynamic jObj = JsonConvert.DeserializeObject(text);
                                    var cmd = Convert.ToString(jObj.Command);
                                    if ("ChangeRpt" == cmd) {
                                        Template = Convert.ToString(jObj.Type) == "Template";
                                        RptId = Convert.ToString(jObj.RptId);
                                        var changeRpt = new ChangeRpt() {
                                            XlDataSource = obj.XlDataSource,
                                            Log = Log,
                                            RptId = RptId,
                                            Template = Template,
                                            XlRender = obj.XlRender
                                        };
                                        changeRpt.Execute();
                                    } else if ("ExportRptToExcel" == cmd) {
                                        var xlExport = new XlExport() {
                                            XlDataSource = obj.XlDataSource,
                                            Log = Log,
                                            Template = Template,
                                        };
                                        xlExport.Export(Convert.ToString(jObj.ExcelFileName));
                                    } else if ("ReGenerateRpt" == cmd) {
                                        RptId = null;
                                        var xlExport = new XlExport() {
                                            XlDataSource = obj.XlDataSource,
                                            Log = Log,
                                            Template = Template
                                        };
                                        string idList = Convert.ToString(jObj.IDList);
                                        // An empty IDList calls the overload with no arguments.
                                        // Any other value is passed on unchanged as a single
                                        // string.
                                        if (idList.Length == 0) {
                                            xlExport.ReGenerate();
                                        } else {
                                            xlExport.ReGenerate(idList);
                                        }
                                    } else if ("SaveDocument" == cmd) {
                                        var saveRpt = new SaveRpt() {
                                            XlDataSource = obj.XlDataSource,
                                            Log = Log,
                                            RptId = RptId,
                                            Template = Template,
                                            XlRender = obj.XlRender
                                        };
                                        saveRpt.Execute();
                                    }
                                } catch (Exception e) {
                                    Log.Error(e);
                                }
                                // Signalling the write event after every command, including
                                // unknown and failed ones, tells the parent that the request has
                                // been handled.
                                IntPtr client = OpenEvent(0x1F0003, false, obj.WriteEventName);
                                SetEvent(client);
                                CloseHandle(client);
                                Log.Info("关闭句柄");
                            }
                        }
                    }
                }
                CloseHandle(hEvent);
            }
        }
        /// <summary>
        /// Fetches the report stream on the calling thread, then loads it into the render control
        /// on that control's own thread.
        /// </summary>
        private class ChangeRpt {

            public IXlDataSource XlDataSource { get; set; }
            public log4net.ILog Log { get; set; }
            public string RptId { get; set; }
            public bool Template { get; set; }
            public XlRender XlRender { get; set; }
            public void Execute() {
                Stream stream = GetDataStream();
                // Invoke blocks until LoadXlsx finishes, so the write event is not signalled until
                // the report is shown.
                this.XlRender.Invoke(new Action(() => {
                    this.XlRender.LoadXlsx(stream);
                }));
            }

            Stream GetDataStream() {
                if (Template) {
                    return XlDataSource.GetTemplateData(RptId);
                } else {
                    return XlDataSource.GetRenderData(RptId);
                }
            }
        }

        /// <summary>
        /// Does nothing when no report id is set. It also stores nothing when SaveXlsx returns
        /// false.
        /// </summary>
        private class SaveRpt {
            public IXlDataSource XlDataSource { get; set; }
            public log4net.ILog Log { get; set; }
            public string RptId { get; set; }
            public bool Template { get; set; }
            public XlRender XlRender { get; set; }
            public void Execute() {
                if (!string.IsNullOrEmpty(RptId)) {
                    Stream stream = new MemoryStream();
                    // Saving reads the render control, so it runs on the control's UI thread.
                    if ((bool)this.XlRender.Invoke(new Func<bool>(() => this.XlRender.SaveXlsx(stream)))) {
                        // SaveXlsx leaves the stream positioned at its end, so it is rewound
                        // before the data source reads it.
                        stream.Position = 0;
                        if (Template) {
                            XlDataSource.SetTemplateData(RptId, stream);
                        } else {
                            XlDataSource.SetRenderData(RptId, stream);
                        }
                    }
                }

            }

        }
        /// <summary>
        /// Uses the same layout the watcher reads: a 4-byte length, then the UTF-8 JSON, written
        /// under the named mutex from offset 0 of the block, followed by a signal on the write
        /// event. Each call overwrites the previous message. Nothing is sent when no shared memory
        /// name is configured.
        /// </summary>
        private void WriteObject(dynamic obj) {
            if (string.IsNullOrEmpty(SharedMemoryName)) return;
            using (var mmf = MemoryMappedFile.OpenExisting(SharedMemoryName)) {
                Log.Info("打开共享内存： " + SharedMemoryName);
                using (var write = mmf.CreateViewStream()) {
                    using (var mutex = Mutex.OpenExisting(MutexName)) {
                        Log.Info("等待锁");
                        mutex.WaitOne();

                        string json = obj.ToString();
                        BinaryWriter writer = new BinaryWriter(write);
                        // The prefix is the byte count of the UTF-8 payload.
                        byte[] payload = Encoding.UTF8.GetBytes(json);
                        // BitConverter uses the machine's byte order, which matches the
                        // BitConverter read on the other side when both processes run on the same
                        // machine.
                        writer.Write(BitConverter.GetBytes(payload.Length));
                        writer.Write(payload);
                        mutex.ReleaseMutex();
                        Log.Info("释放锁");
                        Log.Info("打开事件");
                        var client = OpenEvent(0x1F0003, false, WriteEventName);
                        SetEvent(client);
                        CloseHandle(client);
                        Log.Info("关闭句柄");
                    }
                }
            }
        }

        /// <summary>
        /// Sends the main window handle as a 64-bit integer under the key HWND, so the parent can
        /// address this window.
        /// </summary>
        private void WriteHandle() {
            dynamic obj = new JObject();
            obj.HWND = this.MainForm.Handle.ToInt64();
            WriteObject(obj);
        }

        /// <summary>
        /// The two watcher threads start before the handle is written. The mutex, events and shared
        /// memory must already exist under the configured names, because they are opened with
        /// OpenExisting or OpenEvent and never created here.
        /// </summary>
        public void Start() {

            ParentProcessWatcher = new Thread(new ParameterizedThreadStart(WaitParentProcessExit));
            ParentProcessWatcher.Start(ParentProcessId);

            CtrlMsgWatcher = new Thread(new ParameterizedThreadStart(WaitCtrlMsg));
            // The watcher method is static, so it gets the names and collaborators as an anonymous
            // object instead of reading instance state.
            CtrlMsgWatcher.Start(new {
                ReadEventName,
                WriteEventName,
                SharedMemoryName,
                MutexName,
                XlDataSource,
                XlRender
            });
            //向主程序写入元数据
            WriteHandle();

        }
        /// <summary>
        /// Static and shared by the static watcher methods, so it must be assigned before Start is
        /// called.
        /// </summary>
        public static log4net.ILog Log { get; set; }
    }
}
