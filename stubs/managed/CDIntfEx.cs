// Stand-in for the virtual PDF printer driver's COM library (a device stand-in). It watches a spool folder
// named after the printer in the temp folder; a file dropped there is a print job, which the driver prints
// only after the program's licence hand-off (EnablePrinter) succeeds. This stand-in holds no licence and
// always refuses it, so no job dropped there is printed. Print() does what the driver does for a finished
// document; only tests and tries call it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CDIntfEx
{
    public delegate void EnabledPreEventHandler();

    public delegate void StartDocPostEventHandler(int nJobId, int hDC);

    public delegate void EndDocPostEventHandler(int nJobId, int hDC);

    public class CDIntfExClass
    {
        private static int lastJobId;

        private readonly object jobSync = new object();
        private FileSystemWatcher spoolWatcher;
        private int jobId;
        private string documentTitle;
        private string generatedFilename;

        public event EnabledPreEventHandler EnabledPre;
        public event StartDocPostEventHandler StartDocPost;
        public event EndDocPostEventHandler EndDocPost;

        /// <summary>The file the driver writes its next document into.</summary>
        public string DefaultFileName { get; set; }

        public void DriverInit(string printerName)
        {
            string spoolFolder = Path.Combine(Path.GetTempPath(), printerName);
            Directory.CreateDirectory(spoolFolder);
            spoolWatcher = new FileSystemWatcher(spoolFolder);
            spoolWatcher.Created += new FileSystemEventHandler(spoolWatcher_Created);
            spoolWatcher.EnableRaisingEvents = true;
        }

        public void DriverEnd()
        {
            if (spoolWatcher != null)
            {
                spoolWatcher.EnableRaisingEvents = false;
                spoolWatcher.Dispose();
                spoolWatcher = null;
            }
        }

        /// <summary>The licence hand-off. No key exists for this stand-in, so it always refuses.</summary>
        public void EnablePrinter(string strRegName, string strRegKey)
        {
            throw new COMException(string.Format("The printer licence for company '{0}' with code '{1}' was refused.",
                                                 strRegName, strRegKey));
        }

        public string GetDocumentTitle(int nJobId)
        {
            return nJobId == jobId ? documentTitle : null;
        }

        public string GetGeneratedFilename()
        {
            return generatedFilename;
        }

        /// <summary>
        /// Prints a finished document: the current DefaultFileName becomes this job's generated file,
        /// StartDocPost is raised, the document is written into that file, then EndDocPost is raised.
        /// </summary>
        public void Print(string documentTitle, string sourceFile)
        {
            lock (jobSync)
            {
                this.jobId = Interlocked.Increment(ref lastJobId);
                this.documentTitle = documentTitle;
                this.generatedFilename = DefaultFileName;
                if (StartDocPost != null)
                {
                    StartDocPost(jobId, 0);
                }
                File.WriteAllBytes(generatedFilename, File.ReadAllBytes(sourceFile));
                if (EndDocPost != null)
                {
                    EndDocPost(jobId, 0);
                }
            }
        }

        private void spoolWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (EnabledPre != null)
            {
                EnabledPre();
            }
            // EnablePrinter never succeeds here, so the printer is never enabled and the job is not printed.
            File.Delete(e.FullPath);
            Console.WriteLine("Printer not enabled: print job {0} dropped.", e.Name);
        }
    }
}
