using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CDIntfEx;
using DocuSign.CalbeRo;
using DocuSign.CalbeRo.Common;
using DocuSign.CalbeRo.Properties;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so these tests never race the other
    /// Program classes for the registry settings and the running program.
    /// </summary>
    [Collection("Program")]
    public class PrintTests
    {
        private readonly StandIns standIns;

        /// <summary>
        /// xUnit supplies the StandIns fixture through this constructor, so tests share it rather
        /// than each creating its own.
        /// </summary>
        public PrintTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        /// <summary>
        /// Writes size pseudo-random bytes to a new temp file and returns its path; seeding Random
        /// with size gives the same bytes for the same size on every run, and size 0 leaves the
        /// file empty.
        /// </summary>
        private static string Document(int size)
        {
            string file = Path.GetTempFileName();
            byte[] bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        private string ServerDocumentFolder(string documentId)
        {
            return Path.Combine(standIns.ServerFolder, "documents", documentId);
        }

        /// <summary>
        /// Runs the companion script with sh and waits for it to exit, then polls until the
        /// settings report the spooler running after start and stopped after any other command, so
        /// callers see the state settled.
        /// </summary>
        private void Companion(string command)
        {
            string script = Path.Combine(standIns.StubsFolder, "companion", "companion");
            Process.Start(new ProcessStartInfo("sh", "\"" + script + "\" " + command) { UseShellExecute = false }).WaitForExit();
            StandIns.WaitFor(() => RegistrySettings.Instance.IsDSProSpoolerRunning == (command == "start"), "the companion to " + command);
        }

        /// <summary>
        /// 70 KiB is 71680 bytes, whose base64 text is 71680 / 3 rounded up, 23894, times 4, 95576
        /// characters; at 32768 characters a chunk, as the exact case below implies, that is two
        /// full chunks and a part, hence the 3 asserted.
        /// </summary>
        [Fact]
        public void PrintedDocumentIsUploadedInChunksThenTheEnvelopeOpens()
        {
            using (RunningForm app = RunningForm.NewClient())
            {
                ProgressForm progress = app.Field<ProgressForm>("progressForm");
                List<bool> shown = new List<bool>();
                // Records every visibility change of the shared progress window; Distinct keeps
                // first-seen order, so the later check for true then false means it was shown
                // before it was hidden.
                progress.VisibleChanged += (sender, e) => shown.Add(progress.Visible);
                CDIntfExClass driver = app.Field<CDIntfExClass>("cdi");
                // Read before printing, since Print makes the current DefaultFileName this job's
                // generated file; the web path is expected to delete it once uploaded.
                string generated = driver.DefaultFileName;
                string source = Document(70 * 1024);
                driver.Print("report.pdf", source);

                // The envelope page is the last step, so waiting for it means the upload has
                // finished; each log line pairs the URL with its HTTP status.
                StandIns.WaitFor(() => standIns.BrowserLogText().Contains("/EnvelopeStart.aspx?action=Add&d="), "the envelope page");
                string clientId = RegistrySettings.Instance.DesktopClientId;
                Assert.Contains("http://localhost/member/EnvelopeStart.aspx?action=Add&d=" + clientId + " 200", standIns.BrowserLogText());
                string uploaded = standIns.ClosedDocuments("pdf").Single();
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(uploaded));
                // The closed file's name without extension is the document id, which names its
                // chunk folder.
                Assert.Equal(3, Directory.GetFiles(ServerDocumentFolder(Path.GetFileNameWithoutExtension(uploaded)), "chunk*").Length);
                Assert.Equal(new[] { true, false }, shown.Distinct());
                Assert.False(progress.Visible);
                Assert.Equal(100, progress.Progress);
                Assert.False(File.Exists(generated));

                // A document whose base64 text fills exactly one chunk.
                string exactSource = Document(32768 / 4 * 3);
                // 32768 / 4 * 3 is 24576 bytes, a multiple of 3, so its base64 is exactly 32768
                // characters with no padding; a single chunk shows no empty trailing chunk is
                // sent. Calling UploadPDF directly bypasses the driver.
                PrintJobInfo exact = new PrintJobInfo(2, "exact.pdf", exactSource);
                Assert.True(app.Form.UploadPDF(exact));
                Assert.Single(Directory.GetFiles(ServerDocumentFolder(exact.DocumentId), "chunk*"));
                Assert.Equal(File.ReadAllBytes(exactSource), File.ReadAllBytes(ServerDocumentFolder(exact.DocumentId) + ".pdf"));
            }
        }

        [Fact]
        public void EmptyDocumentIsReportedAndNotUploaded()
        {
            using (RunningForm app = RunningForm.NewClient())
            {
                // Snapshot of the server's document folders, compared at the end to show that no
                // document was created.
                string[] before = standIns.DocumentFolders();
                app.Field<CDIntfExClass>("cdi").Print("empty.pdf", Document(0));
                Form box = null;
                // The message box is found among the open forms by its type name and its text read
                // from a private field, since neither is exposed; it is closed through Invoke
                // because it belongs to the program's UI thread.
                StandIns.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null,
                                 "the message box");
                string message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Invoke(new Action(box.Close));
                Assert.StartsWith("Generated file ", message);
                Assert.EndsWith(" is empty.", message);
                Assert.Equal(before, standIns.DocumentFolders());
            }
        }

        [Fact]
        public void CancelInTheProgressWindowStopsTheUpload()
        {
            using (RunningForm app = RunningForm.NewClient())
            {
                RegistrySettings.Instance.DesktopClientId = new WebService(RegistrySettings.Instance).GetClientId();
                // Shows the progress window through the private setProgressFormVisible, as an
                // upload would, so Cancel can be clicked on it before UploadPDF starts; the test
                // expects that early click to make the upload return false.
                MethodInfo setVisible = typeof(Form1).GetMethod("setProgressFormVisible", BindingFlags.NonPublic | BindingFlags.Instance);
                setVisible.Invoke(app.Form, new object[] { true });
                ProgressForm progress = app.Field<ProgressForm>("progressForm");
                Button cancel = (Button)typeof(ProgressForm).GetField("btnCancel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(progress);
                app.OnUiThread(cancel.PerformClick);

                PrintJobInfo job = new PrintJobInfo(1, "cancelled.pdf", Document(70 * 1024));
                Assert.False(app.Form.UploadPDF(job));
                // A click that comes after the last chunk was sent cancels no later job.
                app.OnUiThread(cancel.PerformClick);
                setVisible.Invoke(app.Form, new object[] { false });
                // Directory.GetFiles throws when the folder is missing, so this also requires the
                // server to have created the document before the cancel stopped its chunks.
                Assert.Empty(Directory.GetFiles(ServerDocumentFolder(job.DocumentId), "chunk*"));
                Assert.False(File.Exists(ServerDocumentFolder(job.DocumentId) + ".pdf"));
                // A later print must still reach its envelope page, showing that the second click
                // left no cancel pending.
                app.Field<CDIntfExClass>("cdi").Print("next.doc", Document(1000));
                StandIns.WaitFor(() => standIns.BrowserLogText().Contains("EnvelopeStart.aspx?action=Add&d=" + RegistrySettings.Instance.DesktopClientId),
                                 "the next job's envelope page");
            }
        }

        [Fact]
        public void ChosenCompanionIsHandedTheDocument()
        {
            // The companion runs outside the program and is stopped in finally, so later tests
            // find it stopped even when an assertion fails.
            Companion("start");
            try
            {
                using (RunningForm app = RunningForm.NewClient())
                {
                    // Choosing the professional menu item stores ProSpooler as the print
                    // destination.
                    app.Click("docuSignProfessionalToolStripMenuItem");
                    Assert.Equal(PrintDestination.ProSpooler, RegistrySettings.Instance.DefaultPrintDestination);
                    CDIntfExClass driver = app.Field<CDIntfExClass>("cdi");
                    string generated = driver.DefaultFileName;
                    string source = Document(1000);
                    driver.Print("report.pdf", source);

                    string companionFolder = Path.GetDirectoryName(RegistrySettings.Instance.GetPathToDSPro());
                    string log = Path.Combine(companionFolder, "companion.log");
                    // The companion logs the path it was handed, the generated file, then copies
                    // it into its received folder; waiting for the full 1000 bytes avoids
                    // comparing a partial copy.
                    StandIns.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(generated), "the companion to be handed the file");
                    string received = Path.Combine(companionFolder, "received", Path.GetFileName(generated));
                    StandIns.WaitFor(() => File.Exists(received) && new FileInfo(received).Length == 1000, "the companion's copy");
                    Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(received));
                    // Unlike the web upload, the hand-off leaves the generated file in place, so
                    // the test removes it.
                    Assert.True(File.Exists(generated));
                    File.Delete(generated);
                }
            }
            finally
            {
                Companion("stop");
            }
        }

        [Fact]
        public void OpeningTheMenuWithoutTheCompanionChoosesTheWeb()
        {
            using (RunningForm app = RunningForm.NewClient())
            {
                // Stores ProSpooler while the companion is not running; opening the menu is
                // expected to disable that choice, check Web and store Web, which a fresh settings
                // instance reads back.
                RegistrySettings.Instance.DefaultPrintDestination = PrintDestination.ProSpooler;
                ContextMenuStrip menu = app.Field<ContextMenuStrip>("contextMenuStrip1");
                // The menu belongs to the program's UI thread, so it is shown and closed there.
                app.OnUiThread(() => menu.Show(0, 0));
                app.OnUiThread(menu.Close);
                Assert.False(app.Field<ToolStripMenuItem>("docuSignProfessionalToolStripMenuItem").Enabled);
                Assert.Equal(CheckState.Checked, app.Field<ToolStripMenuItem>("docuSignWebToolStripMenuItem").CheckState);
                Assert.Equal(PrintDestination.Web, RegistrySettings.CreateInstance(null).DefaultPrintDestination);
            }
        }

        [Fact]
        public void DriverRefusesTheLicenceSoASpooledJobIsDropped()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (RunningForm app = RunningForm.NewClient())
                {
                    string[] before = standIns.DocumentFolders();
                    string job = Path.Combine(Path.GetTempPath(), RegistrySettings.PrinterName, "spooled.pdf");
                    File.WriteAllBytes(job, new byte[] { 1, 2, 3 });
                    StandIns.WaitFor(() => !File.Exists(job) && output.ToString().Contains("Printer not enabled"), "the job to be dropped");
                    // The refused licence surfaces as a COMException logged under the UI Policy,
                    // carrying the company and code from the settings.
                    Assert.Contains(string.Format("UI Policy: System.Runtime.InteropServices.COMException: The printer licence for company '{0}' with code '{1}' was refused.",
                                                  Settings.Default.PrintDriver_LicenseCompany, Settings.Default.PrintDriver_LicenseCode), output.ToString());
                    Assert.Equal(before, standIns.DocumentFolders());
                }
            }
            finally
            {
                // Restores the console so later tests write to it again.
                Console.SetOut(console);
            }
        }
    }
}
