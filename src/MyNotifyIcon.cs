/*
 * Puts the program's own icon in the Windows CE notification area and raises Click when the user
 * taps it. The constructor creates a hidden message window, and its handle is the one Add and
 * Remove register with the shell through SystemTrayIcon. Both calls use the same uID. The shell
 * reports taps back to that window as WM_NOTIFY_TRAY, and WndProc turns a matching left-button
 * press into the Click event. The icon appears only after Add, and the finalizer calls Remove.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;


namespace mTimeSync
{
    public class MyNotifyIcon
    {

        #region Constants
        internal const int WM_LBUTTONDOWN = 0x0201;
        /// <summary>
        /// Callback message the shell posts to the sink window for this icon; SystemTrayIcon
        /// registers it and WndProc filters on the same constant.
        /// </summary>
        internal const int WM_NOTIFY_TRAY = 0x0BD1;
        internal const int NIM_ADD = 0x00000000;
        internal const int NIM_MODIFY = 0x00000001;
        internal const int NIM_DELETE = 0x00000002;
        private const int NIF_MESSAGE = 0x00000001;
        private const int NIF_ICON = 0x00000002;
        /// <summary>
        /// Icon identifier sent with every Shell_NotifyIcon call and copied into the sink, which
        /// compares it with the WParam of each callback.
        /// </summary>
        private int uID = 5000;
        #endregion


        [DllImport("coredll")]
        public static extern IntPtr ExtractIconEx
                (string lpszFile, int nIconIndex, int hiconLarge, 
            ref IntPtr hIcon, uint nIcons);
        [DllImport("coredll.dll")]
        internal static extern int Shell_NotifyIcon
                (int dwMessage, ref NOTIFYICONDATA pnid);
        internal struct NOTIFYICONDATA
        {
            internal int cbSize;
            internal IntPtr hWnd;
            internal uint uID;
            internal uint uFlags;
            internal uint uCallbackMessage;
            internal IntPtr hIcon;
        }


        public event EventHandler Click;
        private WindowSink windowSink;




        /// <summary>
        /// Creates the sink before anything else, because Add and Remove both read its window
        /// handle.
        /// </summary>
        public MyNotifyIcon()
        {
            windowSink = new WindowSink(this);
            windowSink.uID = uID;
        }

        ~MyNotifyIcon()
        {
            Remove();
        }

        /// <summary>
        /// Adds the icon to the notification area.
        /// </summary>
        public void Add()
        {
            IntPtr hIcon = IntPtr.Zero;
            string path = System.Reflection.Assembly.
                GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
            // hiconLarge is passed as 0, so only the small icon at index 0 of this module's file
            // is requested into hIcon.
            ExtractIconEx(path, 0, 0, ref hIcon, 1);
            SystemTrayIcon
                (windowSink.Hwnd, NIM_ADD, (uint) uID, hIcon);
        }

        public void Remove()
        {
            SystemTrayIcon
                    (windowSink.Hwnd, NIM_DELETE, (uint) uID, IntPtr.Zero);
        }

        private void SystemTrayIcon
            (IntPtr hwnd, int dwMessage, uint uID, IntPtr hIcon)
        {
            NOTIFYICONDATA pnid = new NOTIFYICONDATA();
            pnid.cbSize = 152;
            pnid.hIcon = hIcon;  
            pnid.hWnd = hwnd;
            pnid.uCallbackMessage = WM_NOTIFY_TRAY;
            // Only the icon and the callback message are set; no tooltip is supplied.
            pnid.uFlags = NIF_ICON | NIF_MESSAGE;
            pnid.uID = uID;
            Shell_NotifyIcon(dwMessage, ref pnid);
        }
        internal class WindowSink : MessageWindow
        {
            private MyNotifyIcon myNotifyIcon;
            private int m_uID = 0;
            public WindowSink(MyNotifyIcon notIcon)
            {
                myNotifyIcon = notIcon;
            }
            public int uID
            {
                set
                {
                    m_uID = value;
                }
            }
            protected override void WndProc(ref Microsoft.WindowsCE.Forms.Message msg)
            {
                if (msg.Msg == MyNotifyIcon.WM_NOTIFY_TRAY)
                {
                    // The shell passes the icon's uID in WParam and the mouse message in LParam.
                    // Only a left-button press on this icon raises Click, and it passes null
                    // EventArgs.
                    if ((int)msg.LParam == 
                        MyNotifyIcon.WM_LBUTTONDOWN && (int)msg.WParam == m_uID)
                        if (myNotifyIcon.Click != null)
                            myNotifyIcon.Click(myNotifyIcon, null);
                }
            }
        }


    }
}
