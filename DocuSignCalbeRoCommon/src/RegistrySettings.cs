/*
 * Holds process-wide settings for the print driver and keeps some of them under HKCU\Software\
 * plus AppName. The constructor starts from the production server. It loads the stored desktop
 * client id. It then chooses a mode from the first command-line argument and saves that mode, or
 * else it re-reads the saved "API HOST" value. CreateInstance replaces the shared instance, while
 * Instance creates one with no arguments on first use. The URL properties join the chosen server
 * URL with fixed page paths. The remaining members read and write the default print destination
 * and locate the DSPro executable through its running spooler process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace DocuSign.CalbeRo.Common
{
    public class RegistrySettings
    {
        #region members

        /// <summary>
        /// Base URLs that parseMode chooses from. Production is the default when no mode applies.
        /// </summary>
        public const string DOCUSIGN_PROD_SERVERURL = "https://www.signing-service.example/member";
        public const string DOCUSIGN_DEMO_SERVERURL = "https://demo.signing-service.example/member";
        public const string DOCUSIGN_STAGING_DEMO_SERVERURL = "https://demostage.signing-service.example/member";
        public const string DOCUSIGN_STAGING_PROD_SERVERURL = "https://wwwstage.signing-service.example/member";
        public const string DOCUSIGN_PREVIEW_SERVERURL = "https://preview.signing-service.example/member";
        public const string DOCUSIGN_TEST_SERVERURL = "https://test.signing-service.example/member";
        public const string DOCUSIGN_LOCAL_SERVERURL = "http://localhost/member";

        /// <summary>
        /// Name of the registry value that holds the PrintDestination enum name.
        /// </summary>
        private const string DEFAULT_PRINT_DESTINATION = "Default Print Destination";

        /// <summary>
        /// Process name as GetProcessesByName expects it, without the .exe extension.
        /// </summary>
        private const string DSPRO_SPOOLER_PROCESS_NAME = "DocuSign.DSPro.Spooler";
        private const string DSPRO_EXECUTABLE_NAME = "DocuSignProfessional.exe";

        /// <summary>
        /// Shared instance. CreateInstance or the first read of Instance sets it.
        /// </summary>
        private static RegistrySettings registrySettings;
        /// <summary>
        /// Stays "" for production or an unrecognised mode. Otherwise it holds the upper-case mode
        /// name that parseMode sets.
        /// </summary>
        private String mode;
        private String serverURL;
        private String desktopClientId;
        private bool debug;
        #endregion

        #region constructors

        /// <summary>
        /// Order matters here: the defaults are set first, so parseMode only has to override them
        /// for modes other than production.
        /// </summary>
        private RegistrySettings(string[] args)
        {
            try
            {
                mode = "";
                serverURL = DOCUSIGN_PROD_SERVERURL;
                // GetValue returns null when the value is absent, so desktopClientId stays null
                // until it is set.
                if (loadSettingFromRegistry("desktopClientId") != null)
                {
                    desktopClientId = (String)loadSettingFromRegistry("desktopClientId");
                }

                if (args != null && args.Length > 0)
                {
                    // Only args[0] is used. The normalised mode is saved, so "demo" is stored as
                    // "DEMO". "production" or any unknown word leaves mode as "", and "" is
                    // stored, which later loads as production.
                    parseMode(args[0]);
                    saveSettingToRegistry("API HOST", mode);
                }
                else if (loadSettingFromRegistry("API HOST") != null)
                {
                    // The stored value is parsed again to restore serverURL. ToLower in parseMode
                    // lets "DEMO" match the "demo" case.
                    mode = (string) loadSettingFromRegistry("API HOST");
                    parseMode(mode);
                }
            }
            finally
            {
                // Logs the mode only when it is not production, because production leaves mode
                // empty.
                if (!string.IsNullOrEmpty(mode))
                {
                    Console.WriteLine(string.Format("DocuSign Print Driver started in {0} mode.", mode));
                }
            }
        }

        /// <summary>
        /// After this call, a later construction without arguments finds no saved value and falls
        /// back to production. Passing false to DeleteValue means no exception is thrown if the
        /// value is already missing.
        /// </summary>
        public void resetAPIHOST()
        {
            deleteValueFromRegistry("API HOST");
        }

        /// <summary>
        /// The match ignores case. An unrecognised value changes nothing, so the production
        /// defaults stay. "debug" sets only the flag and keeps the current serverURL.
        /// </summary>
        private void parseMode(string m)
        {
            if (string.IsNullOrEmpty(m))
            {
                return;
            }
            switch (m.ToLower())
            {
                case "production":
                    // Everything already taken care of, so break out now.
                    break;
                      
                case "demo":
                    mode = "DEMO";
                    serverURL = DOCUSIGN_DEMO_SERVERURL;
                    break;
                case "test":
                    mode = "TEST";
                    serverURL = DOCUSIGN_TEST_SERVERURL;
                    break;
                 case "preview":
                    mode = "PREVIEW";
                    serverURL = DOCUSIGN_PREVIEW_SERVERURL;
                    break;
                case "demostage":
                    mode = "DEMOSTAGE";
                    serverURL = DOCUSIGN_STAGING_DEMO_SERVERURL;
                    break;
                case "wwwstage":
                    mode = "WWWSTAGE";
                    serverURL = DOCUSIGN_STAGING_PROD_SERVERURL;
                    break;
                case "local":
                    mode = "LOCAL";
                    serverURL = DOCUSIGN_LOCAL_SERVERURL;
                    break;
                case "debug":
                    mode = "DEBUG";
                    debug = true;
                    break;
            }

        }

        /// <summary>
        /// Each call builds a new instance and replaces the shared one, even if Instance already
        /// created one.
        /// </summary>
        public static RegistrySettings CreateInstance(string[] args)
        {
            registrySettings = new RegistrySettings(args);
            return registrySettings;
        }

        public static RegistrySettings Instance
        {
            get
            {
                // Created without arguments, so the mode comes only from the saved "API HOST"
                // value.
                if (registrySettings == null)
                {
                    registrySettings = new RegistrySettings(null);
                }
                return registrySettings;
            }
        }

        #endregion
        #region properties
        public String Mode
        {
            get { return mode; }
        }

        public String ServerUrl
        {
            get { return serverURL; }
        }

        public String DesktopClientId
        {
            get { return desktopClientId; }
            // Writes through to the registry, so the id persists and later instances load it.
            set
            {
                desktopClientId = value;
                saveSettingToRegistry("desktopClientId", desktopClientId);
            }
        }

        public static String DesktopClientVersion
        {
            get
            {
             // Version of the assembly that contains this class.
             return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public bool Debug
        {
            get { return debug; }
        }

        #endregion
        #region helper methods
        private object loadSettingFromRegistry(string name)
        {
            // CreateSubKey opens the key, or creates it if it is missing, so a read on a fresh
            // profile returns null instead of failing.
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\" + AppName))
            {
                return rk.GetValue(name);
            }
        }


        private void saveSettingToRegistry(String name, String value)
        {
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\" + AppName))
            {
                rk.SetValue(name, value);
            }
        }

        private void deleteValueFromRegistry(String name)
        {
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(@"Software\" + AppName))
            {
                rk.DeleteValue(name, false);
            }
        }

        public static string AppName
        {
            get
            {
                return "DocuSign Print Driver";
            }

        }

        #endregion
        #region URLs

        public String MemberConsoleUrl
        {
            get
            {
                // For example, in demo mode with id "abc" this gives the demo base URL followed by
                // "/MemberConsole.aspx?d=abc". A null id leaves nothing after "d=".
                return serverURL + "/MemberConsole.aspx?d=" + DesktopClientId;
            }
        }

        public static string MemberConsoleWindowTitle
        {
            get
            {
                return "Member Console";
            }

        }

        public String EnvelopeUrl
        {
            get
            {
                return ServerUrl + "/EnvelopeStart.aspx?action=Add&d=" + DesktopClientId;
            }
        }

        public String EnvelopeUrl2
        {
            get
            {
                return ServerUrl + "/EnvelopeTab.aspx";
            }
        }

        public static String EnvelopeWindowTitle
        {
            get
            {
                return "Envelope Wizard";
            }

        }
        public static String PrinterName
        {
            get
            {
                return "Send in DocuSign Envelope";
            }

        }

        public static String GettingStartedUrl
        {
            get
            {
                return "https://www.signing-service.example/dsclient/resources.htm";
            }
        }

        public static string GettingStartedWindowTitle
        {
            get { return "signing-service.example"; }
        }

        public static String SupportUrl
        {
            get
            {
                return "https://www.signing-service.example/ehelp/dsclient/!ssl!/webhelp/dsclient.htm#support.htm";
            }
        }

        public static string SupportWindowTitle
        {
            get { return "dsclient"; }
        }

        public static String TechSupportUrl
        {
            get
            {
                return "http://signing-service.example/support/";
            }
        }

        public static string TechSupportWindowTitle
        {
            get { return "signing-service.example"; }
        }

        public static String InternetConnectionErrorMessage
        {
            get
            {
               return "Cannot connect to the DocuSign server because you are not connected to the Internet.";
            }
        }

        public PrintDestination DefaultPrintDestination
        {
            get
            {
                // A value that is missing or not a string becomes null here and falls back to
                // CalbeRo.
                string s = loadSettingFromRegistry(DEFAULT_PRINT_DESTINATION) as string;
                if (string.IsNullOrEmpty(s))
                {
                    s = PrintDestination.CalbeRo.ToString();
                }
                // A stored "Ask" is treated as CalbeRo.
                if (s.Equals("Ask"))
                { s = PrintDestination.CalbeRo.ToString(); }
                // Enum.Parse is case-sensitive and throws ArgumentException for any other name
                // that is not a PrintDestination member.
                return (PrintDestination)Enum.Parse(typeof(PrintDestination), s);
            }
            set
            {
                // Stores the enum member's name, which the getter parses back.
                saveSettingToRegistry(DEFAULT_PRINT_DESTINATION, value.ToString());
            }
        }

        public bool IsDSProSpoolerRunning
        {
            get
            {
                // The check is by process name only, so any process with this name counts as
                // running.
                return Process.GetProcessesByName(DSPRO_SPOOLER_PROCESS_NAME).Count() > 0;
            }
        }

        public String GetPathToDSPro()
        {
            // Throws FileNotFoundException when no spooler process is running, so callers can
            // check IsDSProSpoolerRunning first.
            Process[] plist = Process.GetProcessesByName(DSPRO_SPOOLER_PROCESS_NAME);
            if (!plist.Any())
            {
                throw new FileNotFoundException("DSPro Spooler is not running.");
            }
            // Uses the first matching process. For example, a spooler that runs from C:\App\ gives
            // C:\App\DocuSignProfessional.exe. Reading MainModule can throw if the process cannot
            // be accessed.
            return Path.Combine(Path.GetDirectoryName(plist[0].MainModule.FileName), DSPRO_EXECUTABLE_NAME);
        }

        #endregion
    }
 }
