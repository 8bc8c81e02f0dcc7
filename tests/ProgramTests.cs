/*
 * Checks the program's start-up and shutdown paths and several settings and helpers: the mode
 * taken from the command line and kept in the stored settings, the about box, ending by menu or by
 * the named event, a print job's content type and document id rules, the stored print destination
 * and the connection description. Tests that run the program use RunningForm; the rest build
 * RegistrySettings or other helpers directly.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DocuSign.CalbeRo;
using DocuSign.CalbeRo.Common;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    [Collection("Program")]
    public class ProgramTests
    {
        [Fact]
        public void StartTakesTheModeFromTheCommandLineThenFromTheStoredSetting()
        {
            // The command-line word is upper-cased into the mode and picks the demo server; after
            // the program ends, settings built with no arguments still give DEMO, so the mode was
            // stored.
            using (new RunningForm("demo"))
            {
                Assert.Equal("DEMO", RegistrySettings.Instance.Mode);
                Assert.Equal(RegistrySettings.DOCUSIGN_DEMO_SERVERURL, RegistrySettings.Instance.ServerUrl);
            }
            Assert.Equal("DEMO", RegistrySettings.CreateInstance(null).Mode);
        }

        [Fact]
        public void ModesOtherThanAServerKeepProductionAndDebugOnlySetsTheFlag()
        {
            // Neither a production word nor an unknown word sets a mode; both leave the production
            // server and Debug off, while the word Debug gives mode DEBUG and the Debug flag but
            // keeps the production server.
            foreach (string word in new[] { "production", "no-such-mode" })
            {
                RegistrySettings settings = RegistrySettings.CreateInstance(new[] { word });
                Assert.Equal("", settings.Mode);
                Assert.Equal(RegistrySettings.DOCUSIGN_PROD_SERVERURL, settings.ServerUrl);
                Assert.False(settings.Debug);
            }
            RegistrySettings debug = RegistrySettings.CreateInstance(new[] { "Debug" });
            Assert.Equal("DEBUG", debug.Mode);
            Assert.Equal(RegistrySettings.DOCUSIGN_PROD_SERVERURL, debug.ServerUrl);
            Assert.True(debug.Debug);
        }

        [Fact]
        public void AboutBoxShowsNameVersionAndMode()
        {
            using (RunningForm app = new RunningForm("test"))
            {
                app.Click("aboutDocuSignPrintDriverToolStripMenuItem");
                // The dialog lives on the program's UI thread, so it is found, read and closed
                // there; its labels are private fields reached by reflection.
                app.OnUiThread(() =>
                {
                    AboutDialog about = Application.OpenForms.OfType<AboutDialog>().Single();
                    Func<string, string> text = name => ((Control)typeof(AboutDialog).GetField(name,
                        BindingFlags.NonPublic | BindingFlags.Instance).GetValue(about)).Text;
                    Assert.Equal(RegistrySettings.AppName, text("labelProductName"));
                    Assert.Equal(typeof(RegistrySettings).Assembly.GetName().Version.ToString(), text("txtVersion"));
                    Assert.Equal("**** TEST ****", text("txtMode"));
                    about.Close();
                });
            }
        }

        [Fact]
        public void ExitMenuItemEndsTheProgram()
        {
            // No using here: the exit item ends the program itself, and Ended reports that it did.
            RunningForm app = new RunningForm("local");
            app.Click("exitToolStripMenuItem");
            Assert.True(app.Ended());
            Assert.True(app.Form.IsDisposed);
        }

        [Fact]
        public void NamedEventFromAnotherProcessEndsTheProgram()
        {
            RunningForm app = new RunningForm("local");
            // Setting the event opened by the program's name from outside is expected to end the
            // program; being manual-reset, it stays signalled until reset, which is done before
            // the handle is closed.
            using (EventWaitHandle shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, Program.EventName))
            {
                shutdown.Set();
                Assert.True(app.Ended());
                shutdown.Reset();
            }
        }

        [Fact]
        public void ContentTypeIsTheShortExtensionElsePdfAndDocumentIdMustBeGiven()
        {
            // A three-letter extension such as doc is kept, while html and a name with no
            // extension both fall back to pdf.
            Assert.Equal("doc", new PrintJobInfo(1, "report.doc", "f").ContentType);
            Assert.Equal("pdf", new PrintJobInfo(1, "notes.html", "f").ContentType);
            Assert.Equal("pdf", new PrintJobInfo(1, "README", "f").ContentType);
            PrintJobInfo job = new PrintJobInfo(1, "report.doc", "f");
            // The DocumentId setter rejects both empty and null with a WebServiceException.
            Assert.Throws<WebServiceException>(() => job.DocumentId = "");
            Assert.Throws<WebServiceException>(() => job.DocumentId = null);
        }

        [Fact]
        public void DefaultPrintDestinationIsWebUnlessAnotherIsStored()
        {
            RegistrySettings settings = RegistrySettings.CreateInstance(new[] { "local" });
            // settings is built once and read after each registry change, so its getter must read
            // the stored value each time; a missing value and the unknown name Ask both give Web.
            foreach (string stored in new[] { null, "Ask" })
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StandIns.SettingsKey))
                {
                    key.DeleteValue("Default Print Destination", false);
                    if (stored != null)
                    {
                        key.SetValue("Default Print Destination", stored);
                    }
                }
                Assert.Equal(PrintDestination.Web, settings.DefaultPrintDestination);
            }
            settings.DefaultPrintDestination = PrintDestination.ProSpooler;
            Assert.Equal(PrintDestination.ProSpooler, settings.DefaultPrintDestination);
            settings.DefaultPrintDestination = PrintDestination.Web;
            Assert.Equal(PrintDestination.Web, settings.DefaultPrintDestination);
        }

        [Fact]
        public void ConnectionStringTellsOfTheLan()
        {
            // Expects the test machine to be online through a LAN; GetNetConnectString is a
            // property giving the two lines joined by CRLF.
            Assert.True(InternetConnectionState.IsNetConnectOnline);
            Assert.Equal("You have a network connection configured.\r\nThe local system connects to the Internet via a LAN.",
                         InternetConnectionState.GetNetConnectString);
        }
    }
}
