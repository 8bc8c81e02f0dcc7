/*
 * Runs as a hidden tray application that takes finished print jobs from a virtual printer driver
 * object (cdi). It sends each job's generated file either to a local spooler program or to a web
 * service in base64 chunks. Driver events first record each job in m_sentJobs under a lock, then
 * move it to a synchronized queue, or delete its file when offline. A background thread in
 * upload() polls that queue, runs one job at a time, drives a progress form and removes the file
 * afterward. Work started off the UI thread reaches the form through Invoke with the private
 * callback delegates, and a named event lets another process close the application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices; // Required for DllImport.
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using DocuSign.CalbeRo.Properties;
using DocuSign.CalbeRo.Common;

using CDIntfEx;
using MSXML2;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace DocuSign.CalbeRo
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Static lock taken by both driver callbacks before touching m_sentJobs, so a job's add
        /// and its removal never interleave.
        /// </summary>
        static object m_sentJobsSyncObject = new object();
        /// <summary>
        /// Jobs started but not yet ended, keyed by the driver's job id; an entry lives from
        /// cdi_StartDocPost until cdi_EndDocPost queues or deletes its file and removes it. Adding
        /// an id that is already present throws inside StartDocPost, where the exception policy
        /// handles it.
        /// </summary>
        private Dictionary<int, PrintJobInfo> m_sentJobs = new Dictionary<int, PrintJobInfo>();

        // to allow single warning message and no repeats till user presses "OK" 
        volatile static bool singleMessageConfirmed = true;

        // to avoid multiple calls to RegisterClient that slows the process of opening of Web Console
        volatile static bool isClientRegistered = false;

        // to avoid freeze need to make xml objects and arrays Synchronized
        private Queue m_uploadQueue;
        /// <summary>
        /// Backing store only; after the constructor wraps it in m_uploadQueue, all enqueue, count
        /// and dequeue calls go through that synchronized wrapper.
        /// </summary>
        private Queue m_uploadQueueNotSync = new Queue();

        /// <summary>
        /// Printer driver interface, created in InitializePrinter and ended in Dispose after its
        /// pending temp file is deleted.
        /// </summary>
        private CDIntfExClass cdi;
        /// <summary>
        /// Built from RegistrySettings.Instance, so it must be created after
        /// RegistrySettings.CreateInstance; used on the upload thread for document ids, chunks and
        /// closing documents.
        /// </summary>
        WebService webService;

        /// <summary>
        /// Each delegate is bound to the matching underscore method below; background threads pass
        /// them to Invoke so that work runs on the UI thread.
        /// </summary>
        private SetProgressFormVisibleCallback setProgressFormVisibleCallback;
        private SetProgressCallback setProgressCallback;
        private AxWebBrowserNavigateCallback axWebBrowserNavigateCallback;
        private OpenEnvelopeConsoleCallback openEnvelopeConsoleCallback;
        private MessageBoxCallback messageBoxCallback;
        /// <summary>
        /// Used by shutDownWaiter_DoWork, which runs on a worker thread, to close the form on the
        /// UI thread.
        /// </summary>
        private CloseCallback closeCallback;
        /// <summary>
        /// Shown and hidden only through _setProgressFormVisible; its UploadCancelled event sets
        /// m_uploadCancelled.
        /// </summary>
        private ProgressForm progressForm = new ProgressForm();
        /// <summary>
        /// Background thread at below-normal priority, so it does not keep the process alive once
        /// the foreground threads end.
        /// </summary>
        private Thread uploadThread;

        /// <summary>
        /// Window message code for closing a window, in the form the SendMessage import below
        /// accepts.
        /// </summary>
        public const int WM_CLOSE = 0x10;
        /// <summary>
        /// Set on the UI thread by the progress form and read on the upload thread by UploadPDF;
        /// volatile so the loop sees the change without a lock. upload() resets it before each web
        /// upload.
        /// </summary>
        private volatile bool m_uploadCancelled = false;

        /// <summary>
        /// Order matters: the settings instance must exist before WebService is built, and every
        /// callback the upload thread may Invoke is created before that thread starts. Any failure
        /// is logged, shown, and turned into a deferred close through Application_Idle.
        /// </summary>
        public Form1(string[] args)
        {
            InitializeComponent();
            try
            {
                InitializeAppSettings();
                InitializePrinter();
                // closeCallback must exist before shutDownWaiter starts, because the worker
                // invokes it as soon as the shutdown event is set.
                closeCallback = new CloseCallback(_close);
                axWebBrowserNavigateCallback = new AxWebBrowserNavigateCallback(_axWebBrowserNavigate);
                axWebBrowser1.NavigateComplete2 += new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(axWebBrowser1_NavigateComplete2);                
                // Unhandled UI-thread exceptions go to this handler, which writes them to the
                // console instead of showing the default dialog.
                Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);  
                // Begins waiting on the named shutdown event on a worker thread; see
                // shutDownWaiter_DoWork.
                shutDownWaiter.RunWorkerAsync();

                // Wraps the plain queue so the driver callbacks can enqueue while the upload
                // thread reads Count and dequeues.
                m_uploadQueue = Queue.Synchronized(m_uploadQueueNotSync);
                // Parses the command-line arguments into the shared settings instance that later
                // lines and handlers read through RegistrySettings.Instance.
                RegistrySettings.CreateInstance(args);
                webService = new WebService(RegistrySettings.Instance);

                progressForm.UploadCancelled += new UploadCancelledDelegate(progressForm_UploadCancelled);

                //// pass UI call to method invokation
                setProgressFormVisibleCallback = new SetProgressFormVisibleCallback(_setProgressFormVisible);
                setProgressCallback = new SetProgressCallback(_setProgress);
                openEnvelopeConsoleCallback = new OpenEnvelopeConsoleCallback(_openEnvelopeConsole);
                messageBoxCallback = new MessageBoxCallback(_messagebox);

                // Started last, after every callback that upload() may invoke has been created.
                uploadThread = new Thread(new ThreadStart(upload));
                uploadThread.IsBackground = true;
                uploadThread.Priority = ThreadPriority.BelowNormal;
                uploadThread.Start();
            }
            catch (Exception e)
            {                
                string msg = "Error initializing DocuSign Print Driver. The application will exit. \r\n" + "Details: ";
                Logger.Write(msg + e.ToString(), LogCategories.Default.ToString(), 2);
                MessageBox.Show(msg + e.Message, RegistrySettings.AppName);
                // Defers Close and Application.Exit to Application_Idle, which runs once the
                // message loop is idle, rather than exiting inside the constructor.
                Application.Idle += new EventHandler(Application_Idle);
            }
        }

        // To Close from asynch thread
        void _close()
        {
            // Each step has its own empty catch, so a failure in Close still lets Application.Exit
            // run.
            try
            {
                Close();
            }
            catch
            {
            }
            try
            {
                Application.Exit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread from the progress form; it only raises the flag, and UploadPDF
        /// checks it before sending each next chunk.
        /// </summary>
        void progressForm_UploadCancelled()
        {
            m_uploadCancelled = true;
        }

        /// <summary>
        /// Esnures that app is closed after the resources are freed
        /// </summary>        
        void Application_Idle(object sender, EventArgs e)
        {
            // Reached only from the constructor's failure path; closes the form and ends the
            // message loop.
            Close();
            Application.Exit();
        }

        //// navigation sent in message
        void _axWebBrowserNavigate(string url)
        {
            // Target of axWebBrowserNavigateCallback, so RegisterClient can drive the browser
            // control from the UI thread.
            axWebBrowser1.Navigate(url);
        }

        /// <summary>
        /// Marks the client registered when any navigation of the hidden browser completes, which
        /// stops RegisterClient from loading the register page again.
        /// </summary>
        void axWebBrowser1_NavigateComplete2(object sender, AxSHDocVw.DWebBrowserEvents2_NavigateComplete2Event e)
        {
            isClientRegistered = true;
        }

        void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {                      
            // we got an exception but don't know how to display it
            System.Console.WriteLine(e.Exception);
        }

        /// <summary>
        /// Sets the tray tooltip from settings, makes double-click open the member console, and
        /// hides the window into the tray.
        /// </summary>
        void InitializeAppSettings()
        {
            notifyIcon1.Text = Settings.Default.App_WindowName;
            notifyIcon1.DoubleClick += new EventHandler(notifyIcon1_DoubleClick);
            MinimizeToTray();
        }

        /// <summary>
        /// Event handlers are attached before DriverInit initializes the driver for
        /// RegistrySettings.PrinterName.
        /// </summary>
        void InitializePrinter()
        {
            cdi = new CDIntfExClass();
            cdi.EnabledPre += new CDIntfEx.EnabledPreEventHandler(cdi_EnabledPre);
            cdi.StartDocPost += new CDIntfEx.StartDocPostEventHandler(cdi_StartDocPost);
            cdi.EndDocPost += new CDIntfEx.EndDocPostEventHandler(cdi_EndDocPost);
            cdi.DriverInit(RegistrySettings.PrinterName);
            // The driver writes its first document into this file; cdi_StartDocPost sets the next one.
            cdi.DefaultFileName = Path.GetTempFileName();
        }

        /// <summary>
        /// Called at startup and again whenever the form becomes visible or leaves the minimized
        /// state, so only the tray icon ever shows.
        /// </summary>
        private void MinimizeToTray()
        {
            notifyIcon1.Visible = true;
            notifyIcon1.ContextMenuStrip = contextMenuStrip1;
            this.WindowState = FormWindowState.Minimized;
            this.Visible = false;
            this.ShowInTaskbar = false; 
            this.Hide();

            // Resolve for bug of taskbar icon Window in some computers
            int exStyles = GetWindowLong(this.Handle, GWL_EXSTYLE);
            // ORing in WS_EX_TOOLWINDOW keeps the existing extended styles and marks the window as
            // a tool window, which Windows leaves out of the taskbar and Alt+Tab list.
            SetWindowLong(this.Handle, GWL_EXSTYLE, exStyles | WS_EX_TOOLWINDOW);
        }

        #region Register client with DocuSign Server
        /// <summary>
        /// Loads the server's register page in the hidden browser; isClientRegistered turns true
        /// only when a navigation completes, so calls made before then navigate again. A missing
        /// client id is fetched from the web service first. Offline, it throws
        /// InternetConnectionStateException, which callers catch or let reach upload()'s handler.
        /// Without a created form handle nothing is navigated and nothing is thrown.
        /// </summary>
        private void RegisterClient()
        {
            if (!isClientRegistered)
            {
                if (InternetConnectionState.IsNetConnectOnline)
                {
                    if (string.IsNullOrEmpty(RegistrySettings.Instance.DesktopClientId))
                    {
                        // Stored through the settings instance so later calls, and the link below,
                        // reuse the same id.
                        RegistrySettings.Instance.DesktopClientId = webService.GetClientId();
                    }
                    string registerLink = string.Format("{0}/ClientRegisterAsPresent.aspx?d={1}",
                                        RegistrySettings.Instance.ServerUrl,
                                        RegistrySettings.Instance.DesktopClientId);
                    // Invoke needs a created handle; upload() reaches this from its worker thread,
                    // the menu handlers from the UI thread.
                    if (this.IsHandleCreated)
                    {
                        if (this.InvokeRequired)
                        {
                            Invoke(axWebBrowserNavigateCallback, new Object[] { registerLink });
                        }
                        else
                        {
                            axWebBrowser1.Navigate(registerLink);
                        }
                    }
                }
                else
                {
                    throw new InternetConnectionStateException();
                }
            }
        }
        #endregion

        #region CutePDF Event Handlers

        /// <summary>
        /// Records the job under the lock with the title and file name the driver reports, then
        /// hands the driver a fresh temp file for the next job, so each job writes to its own file.
        /// Failures go to the UI exception policy, which decides whether to rethrow.
        /// </summary>
        private void cdi_StartDocPost(int nJobId, int hDC)
        {
            try
            {
                lock (m_sentJobsSyncObject) // make an ordered list is shared
                {
                    m_sentJobs.Add(nJobId, new PrintJobInfo(nJobId, cdi.GetDocumentTitle(nJobId),
                                                            cdi.GetGeneratedFilename()));
                }

                // Path.GetTempFileName creates an empty file on disk; the previous name now
                // belongs to the job just recorded.
                cdi.DefaultFileName = Path.GetTempFileName();
                Logger.Write("Starting document: " + cdi.DefaultFileName + " Job ID: " + nJobId, LogCategories.Default.ToString(),
                             3);
            }
            catch (Exception eX)
            {
                bool rethrow = ExceptionPolicy.HandleException(eX, "UI Policy");
                if (rethrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Applies the license company and code from settings when the driver asks to be enabled.
        /// </summary>
        private void cdi_EnabledPre()
        {
            try
            {
                cdi.EnablePrinter(Settings.Default.PrintDriver_LicenseCompany,
                                  Settings.Default.PrintDriver_LicenseCode);
            }
            catch (Exception eX)
            {
                bool rethrow = ExceptionPolicy.HandleException(eX, "UI Policy");
                if (rethrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Moves a finished job from m_sentJobs to the upload queue while online; offline it
        /// deletes the job's file instead, so nothing is uploaded later for it. Either way the
        /// entry is removed, all inside the lock.
        /// </summary>
        private void cdi_EndDocPost(int nJobId, int hDC)
        {
            try
            {
                lock (m_sentJobsSyncObject)
                {
                    if (m_sentJobs[nJobId] != null) //60370
                    {
                        // Connectivity is checked when the job ends, not when it started.
                        if (InternetConnectionState.IsNetConnectOnline)
                        {
                            m_uploadQueue.Enqueue(m_sentJobs[nJobId]);
                        }
                        else
                        {
                            try
                            {
                                // A failed delete is only logged; the entry is still removed
                                // below.
                                File.Delete(m_sentJobs[nJobId].FileName);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("Could not delete file " + m_sentJobs[nJobId].FileName + " : " + ex.Message,
                                             LogCategories.Default.ToString(), 2);
                            }
                        }
                        m_sentJobs.Remove(nJobId);
                        Logger.Write("End Doc Post: Job ID: " + nJobId, LogCategories.Default.ToString(), 3);
                    }
                }
            }
            catch (Exception eX)
            {
                bool rethrow = ExceptionPolicy.HandleException(eX, "UI Policy");
                if (rethrow)
                {
                    throw;
                }
            }
        }
        #endregion

        #region GUI event handlers
        /// <summary>
        /// Double-click and the Member Console menu item both lead to OpenMemberConsole.
        /// </summary>
        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            OpenMemberConsole();
        }

        /// <summary>
        /// Closes the form, then ends the message loop.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
            Application.Exit();
        }

        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenMemberConsole();
        }

        /// <summary>
        /// Checks connectivity first so an offline user gets one message instead of an exception
        /// from RegisterClient; registration then comes before the browser opens at the member
        /// console URL. Errors are logged with their details and shown through
        /// ShowSingleMessageBox.
        /// </summary>
        private void OpenMemberConsole()
        {
            if (!InternetConnectionState.IsNetConnectOnline)
            {
                ShowSingleMessageBox(RegistrySettings.InternetConnectionErrorMessage,
                                     new InternetConnectionStateException());
                return;
            }

            try
            {
                RegisterClient();
                InternetExplorerLauncher.OpenIE_OrBringToFront(RegistrySettings.Instance.MemberConsoleUrl);
            }
            catch (Exception eX)
            {
                Logger.Write("Could not open Member console: " + eX.ToString(), LogCategories.Default.ToString(), 2);
                ShowSingleMessageBox(eX.Message, eX);
            }
        }

        /// <summary>
        /// Runs on the UI thread after an upload completes, through openEnvelopeConsoleCallback or
        /// directly. Unlike OpenMemberConsole, it opens its page from a timer tick rather than at
        /// once.
        /// </summary>
        void _openEnvelopeConsole()
        {
            if (!InternetConnectionState.IsNetConnectOnline)
            {
                ShowSingleMessageBox(
                    InternetConnectionState.INET_CONNECTION_FAILED_MSG,
                    new InternetConnectionStateException());
                return;
            }

            try
            {
                RegisterClient();
                // delay a little so that the pages can get registered first before opening IE
                var timer = new System.Windows.Forms.Timer();
                // A Windows Forms timer ticks on the UI thread, so timer_Tick runs there after
                // about 200 ms; each call creates its own timer.
                timer.Interval = 200;
                timer.Tick += new EventHandler(timer_Tick);
                timer.Start();
            }
            catch (Exception eX)
            {
                Logger.Write("Could not open Envelope console: " + eX.ToString(), LogCategories.Default.ToString(), 2);
                ShowSingleMessageBox(eX.Message, eX);
            }
        }

        /// <summary>
        /// Stops the timer on its first tick, so each timer opens the envelope page once.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            System.Windows.Forms.Timer timer = (System.Windows.Forms.Timer) sender;
            timer.Stop();
            InternetExplorerLauncher.OpenIE_OrBringToFront(RegistrySettings.Instance.EnvelopeUrl);
        }

        /// <summary>
        /// Opens the about dialog modeless; each click creates a new dialog.
        /// </summary>
        private void aboutDocuSignPrintDriverToolStripMenuItem_Click_1(object sender, EventArgs e)
        {
            AboutDialog aboutDialog = new DocuSign.CalbeRo.Common.AboutDialog();
            aboutDialog.Show();
        }


        #endregion
        /// <summary>
        /// Runs on the BackgroundWorker's thread. The named manual-reset event is opened if another
        /// process already created it, or created unsignalled otherwise. WaitOne blocks with no
        /// timeout until some process sets it, then the form is closed on the UI thread through
        /// closeCallback.
        /// </summary>
        private void shutDownWaiter_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Logger.Write("Creating the event: " + Program.EventName, LogCategories.Default.ToString(), 2);
                // shoudl work for Windows 2000: http://msdn.microsoft.com/msdnmag/issues/03/08/Win32SynchronizationYouAlwaysWantedToKnow/default.aspx
                var shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, Program.EventName);

                Logger.Write("Starting the wait on: " + Program.EventName, LogCategories.Default.ToString(), 2);
                if (shutdownEvent.WaitOne())
                {
                    Logger.Write("Got a signal to shutdown", LogCategories.Default.ToString(), 2);
                    // Invoke blocks this worker until _close finishes on the UI thread.
                    this.Invoke(closeCallback, new Object[] { });
                }
            }
            catch (Exception eX)
            {
                bool rethrow = ExceptionPolicy.HandleException(eX, "UI Policy");
                if (rethrow)
                {
                    throw;
                }
            }
        }

        #region Helper methods
        /// <summary>
        /// Logs every message but shows a box only while none is open: the flag is cleared here and
        /// set again only after the user dismisses the box in _messagebox, so messages arriving in
        /// between are logged and dropped. The box is shown from a new thread, so the caller, such
        /// as the upload loop, does not wait on it.
        /// </summary>
        void ShowSingleMessageBox(String msg, Exception x)
        {
            // Logging failures are ignored so the message is still shown.
            try
            {
                if (x != null)
                {
                    Logger.Write("Shown message box: " + msg + "\r\n" + x.StackTrace, LogCategories.Default.ToString(),
                                 3);
                }
                else
                {
                    Logger.Write("Shown message box: " + msg, LogCategories.Default.ToString(), 3);
                }
            }
            catch
            {
            }

            if (singleMessageConfirmed)
            {
                singleMessageConfirmed = false;
                new Thread(new ParameterizedThreadStart(invokeMessageBox)).Start(msg);
            }
        }


        /// <summary>
        /// Runs on the thread started above; msg arrives as object because of
        /// ParameterizedThreadStart. Invoke marshals to the UI thread and waits there until the box
        /// is closed.
        /// </summary>
        void invokeMessageBox(object msg)
        {
            if (this.IsHandleCreated)
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(messageBoxCallback, new object[] {msg});
                }
                else
                {
                    _messagebox(msg.ToString());
                }
            }
        }

        /// <summary>
        /// Shows the box owned by ForegroundWindow.Instance and re-arms ShowSingleMessageBox once
        /// the user closes it.
        /// </summary>
        void _messagebox(string msg)
        {
            try
            {
            // This doesn't seem to work. The message box gets in front of the parent form, but Word still gets 
            // put in front of the message box when the print job is complete.
            MessageBox.Show(ForegroundWindow.Instance, msg, RegistrySettings.AppName);
            singleMessageConfirmed = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Places the form near the bottom-right of the primary screen's working area: x is the
        /// area width minus the form's width and height, y is the area height minus 1.5 form
        /// heights. Example: a 1920x1040 area and a 300x100 form give (1520, 890).
        /// </summary>
        void _setProgressFormVisible(bool visible)
        {
            progressForm.Visible = visible;

            if (visible)
            {
                progressForm.SetDesktopLocation(Screen.PrimaryScreen.WorkingArea.Width - progressForm.Width -
                                                    progressForm.Height,
                                                (int)
                                                (Screen.PrimaryScreen.WorkingArea.Height - 1.5*progressForm.Height));
                progressForm.Activate();
                progressForm.BringToFront();

                progressForm.WindowState = FormWindowState.Normal;
            }
        }

        /// <summary>
        /// Called from the upload thread; Invoke runs _setProgressFormVisible on the UI thread and
        /// waits. Errors only go to the console, so the upload carries on.
        /// </summary>
        void setProgressFormVisible(bool visible)
        {
            try
            {
                this.Invoke(setProgressFormVisibleCallback, new object[] { visible });
            }
            catch (Exception eX)
            {
                Console.WriteLine(eX);
            }
        }

        void _setProgress(int progress)
        {
            progressForm.Progress = progress;
        }

        /// <summary>
        /// Same marshalling as setProgressFormVisible, for the progress bar value.
        /// </summary>
        void setProgress(int progress)
        {
            try
            {
                this.Invoke(setProgressCallback, new object[] { progress });
            }
            catch (Exception eX)
            {
                Console.WriteLine(eX);
            }
        }
        #endregion

        #region Upload pdf to server

        /// <summary>
        /// Loop of the upload thread: while the form is not disposing, it takes at most one job per
        /// pass and sleeps 200 ms after every pass. A job goes to the local spooler program when
        /// that is running and chosen as default destination; otherwise it is uploaded and, unless
        /// cancelled, the envelope console opens. The outer catch logs and shows any job failure,
        /// so one bad job does not end the loop.
        /// </summary>
        private void upload()
        {
            while (!Disposing)
                try //while disposing is false..
                {                    
                    // Only this thread dequeues, so a job counted here is still present for
                    // Dequeue.
                    if (m_uploadQueue.Count > 0)
                    {
                        PrintJobInfo printJobInfo = (PrintJobInfo)m_uploadQueue.Dequeue();
                        bool printedToDisk = false;
                        // if the printjob to pro is a success and no exception is thrown, the finally block will get invoked
                        try
                        {
                            FileInfo fi = new FileInfo(printJobInfo.FileName);
                            // Zero-length files are rejected; the throw passes through the
                            // finally, which deletes the file, to the outer catch that shows the
                            // message.
                            if (fi.Length == 0)
                                throw new ApplicationException("Generated file " + printJobInfo.FileName + " is empty.");

                            if (RegistrySettings.Instance.IsDSProSpoolerRunning &&
                                RegistrySettings.Instance.DefaultPrintDestination == PrintDestination.ProSpooler)
                            {
                                // The spooler path keeps the file on disk for the spooler program
                                // to read, which is why the finally skips deleting it.
                                printedToDisk = true;
                            }

                            if (printedToDisk)
                            {
                                Process p = new Process();
                                p.StartInfo.FileName = RegistrySettings.Instance.GetPathToDSPro();
                                // Quoted so a path with spaces reaches the program as one
                                // argument.
                                p.StartInfo.Arguments = "\"" + printJobInfo.FileName + "\"";
                                Logger.Write("Spooling to DS Pro exe path: " + p.StartInfo.FileName + ", argument: " +
                                             printJobInfo.FileName, LogCategories.Default.ToString(), 4);
                                p.Start();
                                // Dispose releases only the Process object; the started program
                                // keeps running and this loop does not wait for it.
                                p.Dispose();
                            }
                            else
                            {
                                // Throws when offline, which skips the upload; the finally still
                                // deletes the file.
                                RegisterClient();
                                // Clears any cancel left over from an earlier job before the
                                // progress form is shown for this one.
                                m_uploadCancelled = false;
                                setProgressFormVisible(true);
                                Logger.Write("Started uploading print job: " + printJobInfo.ToString(),
                                             LogCategories.Default.ToString(), 4);
                                bool complete = UploadPDF(printJobInfo);
                                if (complete) // others upload was cancelled and should not let ie/tab open 
                                {
                                    Logger.Write("Uploaded " + printJobInfo.ToString(), LogCategories.Default.ToString(), 4);                                    
                                    // The console must open on the UI thread, so from this thread
                                    // it goes through Invoke.
                                    if (IsHandleCreated) {
                                        if (this.InvokeRequired)
                                            this.Invoke(openEnvelopeConsoleCallback);
                                        else
                                            _openEnvelopeConsole();
                                    }
                                }
                                else
                                    Logger.Write("Cancelled " + printJobInfo.ToString(), LogCategories.Default.ToString(), 4);
                            }
                        }
                        finally
                        {
                            try
                            {
                                // Files sent to the spooler are kept, and in TEST mode every file
                                // is kept; otherwise the temp file is deleted whether the job
                                // succeeded, was cancelled or failed.
                                if (!printedToDisk && !RegistrySettings.Instance.Mode.Equals("TEST"))
                                    File.Delete(printJobInfo.FileName);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write(
                                    "Could not delete file " + printJobInfo.FileName + " : " + ex.Message,
                                    LogCategories.Default.ToString(), 2);
                            }
                            // Hides the progress form even when the job threw; on the spooler path
                            // it was never shown.
                            setProgressFormVisible(false);
                        }
                    }
                }
                catch (Exception eX)
                {
                    Logger.Write("Could not upload file: " + eX.Message, LogCategories.Default.ToString(), 2);
                    ShowSingleMessageBox(eX.Message, eX);
                }
                finally
                {
                    // Pause after each pass, including empty ones, so the loop polls rather than
                    // spins.
                    Thread.Sleep(200);
                }
        }

        /// <summary>
        /// Gets a document id from the web service, base64-encodes the whole file in memory, posts
        /// it as numbered AddPDFChunk requests of up to 32768 characters each with an MD5 of the
        /// chunk text, then closes the document. Progress goes 0, 5, 10, then rises per chunk and
        /// ends at 100. Returns false only on cancel; a non-Ok status throws WebServiceException.
        /// </summary>
        public bool UploadPDF(PrintJobInfo printJobInfo)
        {
            int chunkSize = 32768;
            int maxProgress = 100;
            int startProgress = 10;
            int chunksProgress = 80;

            // get documentId
            setProgress(0);
            printJobInfo.DocumentId = webService.GetDocumentId(printJobInfo.DocumentName);
            Logger.Write("Got document id: " + printJobInfo.DocumentId, LogCategories.Default.ToString(), 4);

            setProgress(5);
            byte[] bytes = File.ReadAllBytes(printJobInfo.FileName);
            string base64EncodedFileAsString = Convert.ToBase64String(bytes);
            //Carriage returns can break base64 decoding
            base64EncodedFileAsString = base64EncodedFileAsString.Replace("\r\n", "");

            Console.WriteLine("base64EncodedFileAsString length: " + base64EncodedFileAsString.Length);
            setProgress(startProgress);

            // Base64 length divided by 32768, rounded up: the number of chunks the loop sends.
            // Example: 65536 characters give chunkCount 2, 65537 give 3.
            int chunkCount = (base64EncodedFileAsString.Length + chunkSize - 1)/chunkSize;
            // Integer division gives each chunk's share of the 90 points after the first 10.
            // Example: 7 chunks give 12 points each, so the bar reaches 94 before the final
            // setProgress(maxProgress). With more than 90 chunks the share is 0, and the bar stays at 10
            // until the end.
            chunksProgress = (maxProgress - startProgress)/chunkCount;

            int chunkNumber = 0;
            int index = 0;

            while (index < base64EncodedFileAsString.Length)
            {
                // The cancel flag is checked between chunks, so a chunk already posted is not
                // undone. The flag is cleared here, and by upload() as each job starts. Returning
                // false stops the envelope console from opening.
                if (m_uploadCancelled)
                {
                    m_uploadCancelled = false;
                    return false;
                }
                chunkNumber++;
                // Characters left from this chunk's start, capped at chunkSize. Example: 70000
                // characters give 32768, 32768, then 4464 for chunk 3.
                int numCharsToRead = base64EncodedFileAsString.Length - ((chunkNumber - 1)*chunkSize);
                if (numCharsToRead > chunkSize)
                {
                    numCharsToRead = chunkSize;
                }
                else if (numCharsToRead <= 0)
                {
                    break;
                }

                Console.WriteLine("numCharsToRead: " + numCharsToRead);
                string chunk = base64EncodedFileAsString.Substring(index, numCharsToRead);

                MD5 md5Hasher = new MD5CryptoServiceProvider();
                // The hash covers the ASCII bytes of the base64 text, not the decoded file; it is
                // sent as 32 uppercase hex digits without dashes.
                byte[] hashed = md5Hasher.ComputeHash(Encoding.ASCII.GetBytes(chunk));
                string chunkHash = (BitConverter.ToString(hashed).Replace("-", "")).ToUpper();

                // A new free-threaded DOM per chunk, holding one ChunkData element whose
                // attributes carry the chunk text, its number, its hash and the expected total.
                FreeThreadedDOMDocumentClass xmlPostData = new MSXML2.FreeThreadedDOMDocumentClass();
                MSXML2.IXMLDOMElement chunkElement = xmlPostData.createElement("ChunkData");
                chunkElement.setAttribute("DocumentId", printJobInfo.DocumentId);
                chunkElement.setAttribute("ContentType", printJobInfo.ContentType);
                chunkElement.setAttribute("EncodedContents", chunk);
                chunkElement.setAttribute("EncodeType", "BASE64");
                chunkElement.setAttribute("ChunkNumber", chunkNumber.ToString());
                chunkElement.setAttribute("ChunkHash", chunkHash);
                chunkElement.setAttribute("ExpectedChunks", chunkCount.ToString());
                xmlPostData.appendChild(chunkElement);

                FreeThreadedDOMDocumentClass xmlResponseChunk = webService.CallWebService("AddPDFChunk", xmlPostData);
                // Any Status other than Ok aborts the whole upload with the server's friendly
                // error message.
                if (!("Ok".Equals(xmlResponseChunk.documentElement.getAttribute("Status"))))
                {
                    throw new WebServiceException("Could not upload document.\r\n" + webService.GetFriendlyErrorMessage(xmlResponseChunk));
                }                
                // Example with a share of 12: after chunk 3 the bar shows 10 + 36 = 46.
                setProgress(startProgress + chunksProgress*chunkNumber);
                Logger.Write("Uploaded " + chunkNumber + " of " + chunkCount + " chunks.", LogCategories.Default.ToString(), 4);
                // Advances by a full chunk; after the last, partial chunk index passes the length
                // and the loop ends.
                index += chunkSize;
            }

            Logger.Write("Uploaded document.", LogCategories.Default.ToString(), 4);
            // Reached only after every chunk was accepted.
            webService.ClosePDFDocument(printJobInfo.DocumentId);
            Logger.Write("Closed document.", LogCategories.Default.ToString(), 4);
            setProgress(maxProgress);
            return true;
        }
        #endregion

        /// <summary>
        /// Refreshes the destination submenu each time the tray menu opens. With the spooler
        /// running, both items mirror the saved default; without it, the professional item is
        /// disabled and the default is forced back to Web in settings.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            if (RegistrySettings.Instance.IsDSProSpoolerRunning)
            {
                docuSignProfessionalToolStripMenuItem.Enabled = true;
                docuSignProfessionalToolStripMenuItem.CheckState = RegistrySettings.Instance.DefaultPrintDestination == PrintDestination.ProSpooler ? CheckState.Checked : CheckState.Unchecked;
                docuSignWebToolStripMenuItem.CheckState = RegistrySettings.Instance.DefaultPrintDestination == PrintDestination.Web ? CheckState.Checked : CheckState.Unchecked;
            }
            else
            {                
                docuSignProfessionalToolStripMenuItem.Enabled = false;
                docuSignProfessionalToolStripMenuItem.CheckState = CheckState.Unchecked;
                docuSignWebToolStripMenuItem.CheckState = CheckState.Checked;
                RegistrySettings.Instance.DefaultPrintDestination = PrintDestination.Web;
            }
        }

        /// <summary>
        /// Checks this item, unchecks the other and saves the choice; upload() reads it when the
        /// next job starts.
        /// </summary>
        private void docuSignProfessionalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            docuSignProfessionalToolStripMenuItem.CheckState = CheckState.Checked;
            docuSignWebToolStripMenuItem.CheckState = CheckState.Unchecked;
            RegistrySettings.Instance.DefaultPrintDestination = PrintDestination.ProSpooler;
        }

        /// <summary>
        /// Mirror of the handler above, selecting the web upload path.
        /// </summary>
        private void docuSignWebToolStripMenuItem_Click(object sender, EventArgs e)
        {
            docuSignProfessionalToolStripMenuItem.CheckState = CheckState.Unchecked;
            docuSignWebToolStripMenuItem.CheckState = CheckState.Checked;
            RegistrySettings.Instance.DefaultPrintDestination = PrintDestination.Web;
        }

        /// <summary>
        /// Any restore or resize away from minimized sends the window straight back to the tray.
        /// </summary>
        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            if (WindowState != FormWindowState.Minimized)
                MinimizeToTray();
        }

        /// <summary>
        /// Becoming visible by any route hides the window again.
        /// </summary>
        private void Form1_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
                MinimizeToTray();
        }
        
        #region Windows Form Designer generated code
        /// <summary>
        /// ANSI user32 imports that take window handles and parameters as int.
        /// </summary>
        [DllImport("user32", EntryPoint = "SendMessageA")]
        public static extern int SendMessage(int hwnd, int wMsg, int wParam, int lParam);
        [DllImport("user32", EntryPoint = "FindWindowA")]
        public static extern int FindWindow(string lpClassname, string lpWindowName);
        /// <summary>
        /// GWL_EXSTYLE selects the extended-style value for GetWindowLong and SetWindowLong;
        /// MinimizeToTray ORs WS_EX_TOOLWINDOW into it.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_APPWINDOW = 0x00040000;
        [DllImport("user32.dll")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static extern int SetWindowLong(
          IntPtr window,
          int index,
          int value);
        [DllImport("user32.dll")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static extern int GetWindowLong(
          IntPtr window,
          int index);
        [DllImport("winmm.dll")]
        //playing sound
        [System.Security.SuppressUnmanagedCodeSecurity]
        public static extern int sndPlaySound(
          string lpszSoundName,
          int uFlags);

        /// <summary>
        /// Container holding the notify icon and context menu; disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ToolStripMenuItem openToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutDocuSignPrintDriverToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        /// <summary>
        /// BackgroundWorker whose DoWork waits on the named shutdown event.
        /// </summary>
        private System.ComponentModel.BackgroundWorker shutDownWaiter;
        /// <summary>
        /// Browser control used to load the register page; isClientRegistered follows its
        /// NavigateComplete2 event.
        /// </summary>
        private AxSHDocVw.AxWebBrowser axWebBrowser1;
        private System.Windows.Forms.ToolStripMenuItem defaultPrintDestinationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem docuSignProfessionalToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem docuSignWebToolStripMenuItem;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed parts are released only on an explicit dispose; the driver cleanup after
            // base.Dispose runs in either case.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // Mono's NotifyIcon does not join the container it is given; left to its finalizer, it
                // hangs or crashes the process at exit.
                notifyIcon1.Dispose();
            }
            base.Dispose(disposing);

            // Deletes the temp file prepared for the next job, which no job has taken, then ends
            // the driver; a failed delete is ignored so DriverEnd still runs.
            if(cdi != null)
            {
                try
                {
                    File.Delete(cdi.DefaultFileName);
                }
                catch
                { }
               cdi.DriverEnd();               
            }
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.openToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutDocuSignPrintDriverToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.defaultPrintDestinationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.docuSignProfessionalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.docuSignWebToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.shutDownWaiter = new System.ComponentModel.BackgroundWorker();
            this.axWebBrowser1 = new AxSHDocVw.AxWebBrowser();
            this.contextMenuStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "DocuSign Print Driver";
            this.notifyIcon1.Visible = true;
            // 
            // openToolStripMenuItem
            // 
            this.openToolStripMenuItem.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.openToolStripMenuItem.Name = "openToolStripMenuItem";
            this.openToolStripMenuItem.Size = new System.Drawing.Size(223, 22);
            this.openToolStripMenuItem.Text = "&Member Console";
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            // 
            // aboutDocuSignPrintDriverToolStripMenuItem
            // 
            this.aboutDocuSignPrintDriverToolStripMenuItem.Name = "aboutDocuSignPrintDriverToolStripMenuItem";
            this.aboutDocuSignPrintDriverToolStripMenuItem.Size = new System.Drawing.Size(223, 22);
            this.aboutDocuSignPrintDriverToolStripMenuItem.Text = "&About DocuSign Print Driver";
            this.aboutDocuSignPrintDriverToolStripMenuItem.Click += new System.EventHandler(this.aboutDocuSignPrintDriverToolStripMenuItem_Click_1);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(220, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(223, 22);
            this.exitToolStripMenuItem.Text = "&Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openToolStripMenuItem,
            this.defaultPrintDestinationToolStripMenuItem,
            this.aboutDocuSignPrintDriverToolStripMenuItem,
            this.toolStripSeparator1,
            this.exitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(224, 98);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // defaultPrintDestinationToolStripMenuItem
            // 
            this.defaultPrintDestinationToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.docuSignProfessionalToolStripMenuItem,
            this.docuSignWebToolStripMenuItem});
            this.defaultPrintDestinationToolStripMenuItem.Name = "defaultPrintDestinationToolStripMenuItem";
            this.defaultPrintDestinationToolStripMenuItem.Size = new System.Drawing.Size(223, 22);
            this.defaultPrintDestinationToolStripMenuItem.Text = "Default Print Destination";
            // 
            // docuSignProfessionalToolStripMenuItem
            // 
            this.docuSignProfessionalToolStripMenuItem.Name = "docuSignProfessionalToolStripMenuItem";
            this.docuSignProfessionalToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
            this.docuSignProfessionalToolStripMenuItem.Text = "DocuSign Professional";
            this.docuSignProfessionalToolStripMenuItem.Click += new System.EventHandler(this.docuSignProfessionalToolStripMenuItem_Click);
            // 
            // docuSignWebToolStripMenuItem
            // 
            this.docuSignWebToolStripMenuItem.Checked = true;
            this.docuSignWebToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.docuSignWebToolStripMenuItem.Name = "docuSignWebToolStripMenuItem";
            this.docuSignWebToolStripMenuItem.Size = new System.Drawing.Size(192, 22);
            this.docuSignWebToolStripMenuItem.Text = "DocuSign Web";
            this.docuSignWebToolStripMenuItem.Click += new System.EventHandler(this.docuSignWebToolStripMenuItem_Click);
            // 
            // shutDownWaiter
            // 
            this.shutDownWaiter.DoWork += new System.ComponentModel.DoWorkEventHandler(this.shutDownWaiter_DoWork);
            // 
            // axWebBrowser1
            // 
            this.axWebBrowser1.Enabled = true;
            this.axWebBrowser1.Location = new System.Drawing.Point(12, 29);
            this.axWebBrowser1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWebBrowser1.OcxState")));
            this.axWebBrowser1.Size = new System.Drawing.Size(300, 150);
            this.axWebBrowser1.TabIndex = 1;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(331, 194);
            this.Controls.Add(this.axWebBrowser1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.Text = "DocuSign Print Driver";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.SizeChanged += new System.EventHandler(this.Form1_SizeChanged);
            this.VisibleChanged += new System.EventHandler(this.Form1_VisibleChanged);
            this.contextMenuStrip1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Each signature matches the underscore method it wraps, so Invoke can pass the arguments
        /// in an object array.
        /// </summary>
        private delegate void CloseCallback();
        private delegate void AxWebBrowserNavigateCallback(String url);
        private delegate void OpenEnvelopeConsoleCallback();
        private delegate void SetProgressFormVisibleCallback(bool visible);
        private delegate void SetProgressCallback(int progress);
        private delegate void MessageBoxCallback(string msg);
    }
}
