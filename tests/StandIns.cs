using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DocuSign.CalbeRo;
using DocuSign.CalbeRo.Common;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Tests tagged with the "Program" collection share one StandIns instance, and the assembly
    /// attribute above runs them one at a time.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// The web-service stand-in on port 80, keeping what it receives in a new folder, and the browser
    /// stand-in on PATH, logging to a new file. The program's settings key is put back as it was found.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public const string MinimumClientVersion = "3.1.0.0";
        public readonly string StubsFolder;
        /// <summary>
        /// A new GUID-named folder for each run, passed to the server script as the place to store
        /// what it receives.
        /// </summary>
        public readonly string ServerFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly string BrowserLog = Path.GetTempFileName();
        private readonly Process server;
        public static readonly string SettingsKey = @"Software\" + RegistrySettings.AppName;
        private readonly Dictionary<string, object> storedSettings;

        public StandIns()
        {
            // Walks up from the test binaries until a parent holds stubs/server.py. TrimEnd drops
            // a trailing slash so GetDirectoryName moves to the real parent. If no ancestor has
            // the script, folder becomes null and Path.Combine throws.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "server.py")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            StubsFolder = Path.Combine(folder, "stubs");
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                // A null snapshot means the key did not exist, so Dispose only deletes the key.
                storedSettings = key == null ? null : key.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
            }
            Environment.SetEnvironmentVariable("PATH", StubsFolder + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("IEXPLORE_LOG", BrowserLog);
            server = Process.Start(new ProcessStartInfo("python3",
                string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(StubsFolder, "server.py"), ServerFolder, MinimumClientVersion))
                { UseShellExecute = false });
            // Stops waiting early if the process exits, so the assert below can report a failed
            // start instead of a timeout.
            WaitFor(() => server.HasExited || Listening(), "the web-service stand-in to listen");
            Assert.False(server.HasExited, "The web-service stand-in did not start: is port 80 taken?");
        }

        private static bool Listening()
        {
            try
            {
                // Any connection that succeeds counts as listening, and it is closed at once.
                new TcpClient("127.0.0.1", 80).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public string[] DocumentFolders()
        {
            return Directory.GetDirectories(Path.Combine(ServerFolder, "documents"));
        }

        public string[] ClosedDocuments(string extension)
        {
            return Directory.GetFiles(Path.Combine(ServerFolder, "documents"), "*." + extension);
        }

        public string BrowserLogText()
        {
            return File.ReadAllText(BrowserLog);
        }

        public void Dispose()
        {
            // The key is removed first so that values the tests added don't survive; then the
            // snapshot, if any, is written back.
            server.Kill();
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            if (storedSettings != null)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                {
                    foreach (KeyValuePair<string, object> setting in storedSettings)
                    {
                        key.SetValue(setting.Key, setting.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the condition every 100 ms. With the default of 30 seconds, it throws on the
        /// first failed check after more than 30 s have passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// A Form1 built as Program builds it, running its own message loop on an STA thread.
    /// </summary>
    public sealed class RunningForm : IDisposable
    {
        public Form1 Form;
        private readonly Thread thread;

        public RunningForm(params string[] args)
        {
            // Blocks the constructor until Form is assigned, so callers never see a null Form.
            ManualResetEvent created = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                Form = new Form1(args);
                created.Set();
                Application.Run(Form);
            });
            // WinForms needs an STA thread. As a background thread, a hung message loop can't keep
            // the test process alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            created.WaitOne();
        }

        /// <summary>A Form1 in mode local whose client is not yet known, printing to the web.</summary>
        public static RunningForm NewClient()
        {
            RunningForm app = new RunningForm("local");
            // These settings are reset after the form is built, on the test thread, and the form's
            // static registration flag is cleared through reflection.
            RegistrySettings.Instance.DesktopClientId = "";
            RegistrySettings.Instance.DefaultPrintDestination = PrintDestination.Web;
            typeof(Form1).GetField("isClientRegistered", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            return app;
        }

        public T Field<T>(string name)
        {
            // For a static field, GetValue ignores the Form argument.
            return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Form);
        }

        public void OnUiThread(Action action)
        {
            // Invoke runs the action on the form's thread and blocks until it finishes.
            Form.Invoke(action);
        }

        public void Click(string menuItem)
        {
            OnUiThread(() => Field<ToolStripMenuItem>(menuItem).PerformClick());
        }

        /// <summary>
        /// True once the form's message loop has returned within the given number of seconds.
        /// </summary>
        public bool Ended(int seconds = 10)
        {
            return thread.Join(seconds * 1000);
        }

        public void Dispose()
        {
            if (thread.IsAlive)
            {
                // Closing the form ends Application.Run; the join then waits up to 10 s for the
                // thread to finish.
                OnUiThread(Form.Close);
                thread.Join(10000);
            }
        }
    }
}
