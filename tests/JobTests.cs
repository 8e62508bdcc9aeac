using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using XlReport.Report;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XlReport.Tests
{
    /// <summary>
    /// Runs XlReport as the README's start command does: the parent stand-in as a process, with the
    /// commands on its input, over a copy of the example report store.
    /// </summary>
    public class JobTests
    {
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        // Ports from the dynamic range, above what a short holds.
        private static int port = new Random().Next(49152, 60000);
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own store named by a
        /// 32-digit hex Guid.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), "xlreport-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            Directory.CreateDirectory(store);
            // Only top-level files are copied, which is where the host's report service looks for
            // them as data/<reportId><suffix>.
            foreach (string file in Directory.GetFiles(Path.Combine(Base, "data"))) {
                File.Copy(file, Path.Combine(store, Path.GetFileName(file)));
            }
        }

        private Process Start()
        {
            // The counter is incremented before use, so a seed of 50000 gives 50001 to the first
            // host and 50002 to the next. The port is also folded into the mutex, event and
            // shared-memory names so that hosts never share them.
            port++;
            // Each option is glued to its value, which is how the host's Option reads it
            // (-port50001, -mutexNameXlTest50001).
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("XlHost.exe -port{0} -clienttest -mutexNameXlTest{0} -inEventNameXlTestIn{0} -outEventNameXlTestOut{0} -sharedMemoryNameXlTest{0} -data{1}", port, store)) {
                WorkingDirectory = Base,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Base, "libkernel32.so");
            Process host = Process.Start(start);
            // The host prints the handle JSON in compact form, for example {"HWND":1234}, once
            // XlReport has sent it. After 120 s without it the host prints "no window handle came"
            // instead, and this match fails.
            Assert.Matches(@"^\{""HWND"":\d+\}$", host.StandardOutput.ReadLine());
            return host;
        }

        private static void Send(Process host, params string[] commands)
        {
            foreach (string command in commands) {
                host.StandardInput.WriteLine(command);
            }
            // Closing the input makes the host's ReadLine return null, so Talk ends with status 0.
            // Without this, ReadToEnd would never return.
            host.StandardInput.Close();
            // Every command produces exactly one line, and RemoveEmptyEntries drops the empty
            // piece after the final newline.
            string[] answers = host.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            host.WaitForExit();
            Assert.Equal(0, host.ExitCode);
            // The lines are compared in order, so any "no answer" line (a 120 s timeout), a
            // missing line or an extra line fails the test. A call with no commands expects no
            // lines at all.
            Assert.Equal(commands.Select(command => "handled: " + command), answers);
        }

        private string Stored(string file)
        {
            return Path.Combine(store, file);
        }

        private static IWorkbook Open(string path)
        {
            using (FileStream file = File.OpenRead(path)) {
                return new XSSFWorkbook(file);
            }
        }

        private static string[] SheetNames(IWorkbook workbook)
        {
            return Enumerable.Range(0, workbook.NumberOfSheets).Select(workbook.GetSheetName).ToArray();
        }

        private void Age(string file)
        {
            File.SetLastWriteTimeUtc(Stored(file), new DateTime(2000, 1, 1));
        }

        private bool Rewritten(string file)
        {
            // This is true only if something wrote the file after Age set its time to 2000-01-01.
            return File.GetLastWriteTimeUtc(Stored(file)).Year > 2000;
        }

        [Fact]
        public void StartSendsTheWindowHandleAndAMalformedOrUnknownCommandIsAnswered()
        {
            // The first command is not JSON and the second names no known command, yet each must
            // still be answered as handled.
            Send(Start(), "SaveDocument", "{\"Command\":\"Unknown\"}");
        }

        [Fact]
        public void WithoutOptionsLogsTheMissingOptionsAndEnds()
        {
            // The old log is deleted first, so the check below can only find text written by this
            // run.
            File.Delete(Path.Combine(Base, "XlReport.log"));
            using (Process xlReport = Process.Start(new ProcessStartInfo("mono", "XlReport.exe") { WorkingDirectory = Base, UseShellExecute = false })) {
                // WaitForExit returns false if XlReport is still running after 60 s, and the exit
                // code is not checked.
                Assert.True(xlReport.WaitForExit(60000));
            }
            Assert.Contains("缺少参数", File.ReadAllText(Path.Combine(Base, "XlReport.log")));
        }

        [Fact]
        public void ChangeRptThenSaveDocumentStoresTheLoadedTemplateOrRenderBack()
        {
            // This gives r2 a render whose sheets are known in advance, namely the single sheet
            // Staff.
            File.Copy(Stored("r3.template.xlsx"), Stored("r2.render.xlsx"));
            Age("r1.template.xlsx");
            Age("r2.template.xlsx");
            Age("r2.render.xlsx");
            Send(Start(),
                "{\"Command\":\"ChangeRpt\",\"Type\":\"Template\",\"RptId\":\"r1\"}",
                "{\"Command\":\"SaveDocument\"}",
                "{\"Command\":\"ChangeRpt\",\"Type\":\"Render\",\"RptId\":\"r2\"}",
                "{\"Command\":\"SaveDocument\"}");
            // SaveDocument writes back whatever kind of report was loaded. The saved r1 template
            // still holds its placeholder unfilled, and r2's template is left alone because only
            // its render was loaded.
            Assert.True(Rewritten("r1.template.xlsx"));
            Assert.Equal("{{title}}", Open(Stored("r1.template.xlsx")).GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue);
            Assert.True(Rewritten("r2.render.xlsx"));
            Assert.Equal(new[] { "Staff" }, SheetNames(Open(Stored("r2.render.xlsx"))));
            Assert.False(Rewritten("r2.template.xlsx"));
        }

        [Fact]
        public void ExportRptToExcelGivesTheSheetsOfEveryCheckedReportNamedAfterIt()
        {
            // The regeneration runs first so that the checked reports have renders to export. The
            // second export, made after loading a template, collects template sheets instead.
            Send(Start(),
                "{\"Command\":\"ReGenerateRpt\",\"IDList\":\"\"}",
                "{\"Command\":\"ExportRptToExcel\",\"ExcelFileName\":\"" + Stored("renders.xlsx") + "\"}",
                "{\"Command\":\"ChangeRpt\",\"Type\":\"Template\",\"RptId\":\"r1\"}",
                "{\"Command\":\"ExportRptToExcel\",\"ExcelFileName\":\"" + Stored("templates.xlsx") + "\"}");
            // Staff is not checked and Notes has no stored data.
            IWorkbook renders = Open(Stored("renders.xlsx"));
            // Equal compares the arrays element by element, so the order of the sheets matters as
            // well as their names.
            Assert.Equal(new[] { "Sales", "Stock", "Stock-Totals" }, SheetNames(renders));
            Assert.Equal("Sales 2026", renders.GetSheet("Sales").GetRow(0).GetCell(0).StringCellValue);
            // NPOI's NumericCellValue throws on a text cell, so this also requires the 42 to have
            // been written as a number.
            Assert.Equal(42, renders.GetSheet("Stock-Totals").GetRow(0).GetCell(1).NumericCellValue);
            IWorkbook templates = Open(Stored("templates.xlsx"));
            Assert.Equal(new[] { "Sales", "Stock", "Stock-Totals" }, SheetNames(templates));
            Assert.Equal("{{title}}", templates.GetSheet("Sales").GetRow(0).GetCell(0).StringCellValue);
        }

        [Fact]
        public void ReGenerateRptWithNoListRendersEveryReportThatHasATemplate()
        {
            // An empty IDList means every report is regenerated, not none.
            Send(Start(), "{\"Command\":\"ReGenerateRpt\",\"IDList\":\"\"}");
            ISheet sales = Open(Stored("r1.render.xlsx")).GetSheetAt(0);
            Assert.Equal("Sales 2026", sales.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal(1200, sales.GetRow(1).GetCell(1).NumericCellValue);
            Assert.Equal(2400, sales.GetRow(2).GetCell(1).NumericCellValue);
            // A placeholder inside longer text is replaced as text, so the cell stays a string.
            Assert.Equal("Region: North", sales.GetRow(3).GetCell(0).StringCellValue);
            Assert.Equal("Bolts", Open(Stored("r2.render.xlsx")).GetSheet("Items").GetRow(0).GetCell(1).StringCellValue);
            Assert.Equal(7, Open(Stored("r3.render.xlsx")).GetSheetAt(0).GetRow(0).GetCell(1).NumericCellValue);
            Assert.False(File.Exists(Stored("r4.render.xlsx")));
        }

        [Fact]
        public void ReGenerateRptWithAListRendersOnlyThoseAndLeavesNoReportToSave()
        {
            Age("r1.template.xlsx");
            Send(Start(),
                "{\"Command\":\"ChangeRpt\",\"Type\":\"Template\",\"RptId\":\"r1\"}",
                "{\"Command\":\"ReGenerateRpt\",\"IDList\":\"r2;r3\"}",
                "{\"Command\":\"SaveDocument\"}");
            Assert.True(File.Exists(Stored("r2.render.xlsx")));
            Assert.True(File.Exists(Stored("r3.render.xlsx")));
            Assert.False(File.Exists(Stored("r1.render.xlsx")));
            // After ReGenerateRpt, the SaveDocument that follows does not write the r1 template
            // that was loaded earlier.
            Assert.False(Rewritten("r1.template.xlsx"));
        }

        [Fact]
        public void TheReportServiceGivesTheFillDataOfATemplate()
        {
            Process host = Start();
            // port already holds the value Start just used, so this client reaches the same host.
            HttpXlDataSource dataSource = new HttpXlDataSource() { Port = port, ClientId = "test" };
            string fillData = dataSource.GetTemplateFillData("r1");
            // The host is ended only after the request, because its report service runs inside the
            // host process.
            Send(host);
            Assert.Equal(File.ReadAllText(Stored("r1.templatefill.json")), fillData);
        }
    }
}
