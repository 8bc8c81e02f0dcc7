/*
 * Gives dialogs an IWin32Window whose Handle is re-read from user32's GetForegroundWindow on every
 * access, so whichever window is in front then becomes owner; one shared instance exists.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security;

namespace DocuSign.CalbeRo.Common
{
    public class ForegroundWindow : IWin32Window
    {
        [DllImport("user32.dll")]
        [SuppressUnmanagedCodeSecurity]
        static extern IntPtr GetForegroundWindow();

        private ForegroundWindow() { }

        public static IWin32Window Instance
        {
            get { return _window; }
        }

        public IntPtr Handle
        {
            get { return GetForegroundWindow(); }
        }

        private static ForegroundWindow _window = new ForegroundWindow();
    }
}
