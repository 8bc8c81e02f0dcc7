/*
 * Reports the machine's Internet connection state through wininet's InternetGetConnectedState.
 * Each property makes a fresh call, so the results reflect the state at the moment of the read and
 * nothing is cached. The boolean properties mask a single bit out of the returned flags word.
 * GetNetConnectString builds readable sentences from all the bits. The public message strings are
 * fixed texts that callers can show when a connection or a server response fails.
 */
using System;
using System.Runtime.InteropServices;
namespace DocuSign.CalbeRo.Common
{
    public class InternetConnectionState
    {
        //
        // Constants.
        private const int INTERNET_CONNECTION_MODEM = 0x1;
        /// <summary>
        /// Bit masks tested against the flags word that InternetGetConnectedState returns. More
        /// than one bit can be set at once, for example 0x46 means configured, proxy and LAN.
        /// </summary>
        private const int INTERNET_CONNECTION_LAN = 0x2;
        private const int INTERNET_CONNECTION_PROXY = 0x4;
        private const int INTERNET_CONNECTION_MODEM_BUSY = 0x8;
        private const int INTERNET_RAS_INSTALLED = 0x10;
        private const int INTERNET_CONNECTION_OFFLINE = 0x20;
        private const int INTERNET_CONNECTION_CONFIGURED = 0x40;

        /// <summary>
        /// Message texts for callers to show. No code in this class reads them.
        /// </summary>
        public const string INET_CONNECTION_FAILED_MSG
            = "Cannot connect to the DocuSign Server. You cannot send your pages until an internet connection is established.  Connect to the internet and reprint your document(s).";
        public const string CANNOT_CONNECT_TO_DS_MSG
            = "Unable to contact the DocusSign server.  Please try again, or contact customer support.";
        public const string DOCUMENT_NOT_FOUND
            = "Document Not Found";
        public const string NO_WEBSERVER_RESPONSE
            = "Webservice response is empty.";

        /// <summary>
        /// Returns whether the API reports a connection and writes the bit flags to dwflags. The
        /// reserved argument is passed as 0.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int dwflags, int dwReserved);

        //
        // Properties.
        public static bool IsNetConnectViaLAN
        {
            // The call's boolean result is ignored here, so only the flag bits decide the answer.
            get
            {
                int flag = 0;
                InternetGetConnectedState(out flag, 0);
                // Writes the raw flags in hex to the console so they can be inspected while
                // debugging.
                Console.WriteLine("{0:X}", flag);
                // Masks one bit. For example, flags 0x12 gives 0x12 & 0x2 = 0x2, so the answer is
                // true.
                return (flag & INTERNET_CONNECTION_LAN) == INTERNET_CONNECTION_LAN;
            }
        }

        public static bool IsNetConnectViaModem
        {
            get
            {
                int flag = 0;
                InternetGetConnectedState(out flag, 0);
                Console.WriteLine("{0:X}", flag);
                return (flag & INTERNET_CONNECTION_MODEM) == INTERNET_CONNECTION_MODEM;
            }
        }

        public static bool IsNetConnectViaProxy
        {
            get
            {
                int flag = 0;
                InternetGetConnectedState(out flag, 0);
                Console.WriteLine("{0:X}", flag);
                return (flag & INTERNET_CONNECTION_PROXY) == INTERNET_CONNECTION_PROXY;
            }
        }

        public static bool IsNetConnectOnline
        {
            // Unlike the other properties, this one uses only the call's return value and discards
            // the flags.
            get
            {
                int flag = 0;
                return InternetGetConnectedState(out flag, 0);
            }
        }

        public static bool IsNetRASInstalled
        {

            get
            {
                // Same single-bit test as the LAN property, applied to the RAS-installed bit 0x10.
                int flag = 0;
                InternetGetConnectedState(out flag, 0);
                Console.WriteLine("{0:X}", flag);
                return (flag & INTERNET_RAS_INSTALLED) == INTERNET_RAS_INSTALLED;
            }
        }

        public static string GetNetConnectString
        {
            // Sentences are appended in a fixed bit order. For example, flags 0x46 give "You have
            // a network connection configured.\r\nThe local system connects to the Internet via a
            // LAN, and uses a proxy server. ".
            get
            {
                //Gets the state of the local system's Internet connection. 
                string Res = "";
                int Flags = 0;
                // When the call returns false, the flags are not looked at and a fixed message is
                // returned. When it succeeds with no matching bits, the result is an empty string.
                if (InternetGetConnectedState(out Flags, 0))
                {
                    if ((Flags & INTERNET_CONNECTION_CONFIGURED) == INTERNET_CONNECTION_CONFIGURED)
                    {
                        Res += "You have a network connection configured.\r\n";
                    }
                    if ((Flags & INTERNET_CONNECTION_LAN) == INTERNET_CONNECTION_LAN)
                    {
                        Res += "The local system connects to the Internet via a LAN";
                    }
                    // The proxy clause and the full stop end the LAN sentence when there is one.
                    if ((Flags & INTERNET_CONNECTION_PROXY) == INTERNET_CONNECTION_PROXY)
                    {
                        Res += (Flags & INTERNET_CONNECTION_LAN) == INTERNET_CONNECTION_LAN ? ", and uses a proxy server. " : "The local system uses a proxy server. ";
                    }
                    else if ((Flags & INTERNET_CONNECTION_LAN) == INTERNET_CONNECTION_LAN)
                    {
                        Res += ".";
                    }
                    // The modem, offline, busy and RAS sentences are independent of each other and
                    // are appended one after another with no separator logic.
                    if ((Flags & INTERNET_CONNECTION_MODEM) == INTERNET_CONNECTION_MODEM)
                    {
                        Res += "The local system uses a modem to connect to the Internet. ";
                    }
                    if ((Flags & INTERNET_CONNECTION_OFFLINE) == INTERNET_CONNECTION_OFFLINE)
                    {
                        Res += "The connection is currently offline. ";
                    }
                    if ((Flags & INTERNET_CONNECTION_MODEM_BUSY) == INTERNET_CONNECTION_MODEM_BUSY)
                    {
                        Res += "The local system's modem is busy with a non-Internet connection. ";
                    }
                    if ((Flags & INTERNET_RAS_INSTALLED) == INTERNET_RAS_INSTALLED)
                    {
                        Res += "Remote Access Services are installed on this system.";
                    }
                }
                else
                {
                    Res = "Not connected to the internet now.";
                }
                return Res;
            }

        }
    }
}
