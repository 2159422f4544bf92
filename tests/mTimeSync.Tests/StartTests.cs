/*
 * Checks start-up and the window's wiring: the static Main entry, Exit, About and the tray icon's
 * message window. Tests that enter a message loop schedule their own ending with a timer, since
 * Application.Run returns only when its form closes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace mTimeSync.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Reads the private windowSink of the form's MyNotifyIcon and returns its Hwnd, the handle
        /// that tray messages go to.
        /// </summary>
        private static IntPtr TrayWindow(frmMain main)
        {
            object sink = Ui.Get<object>(Ui.Get<MyNotifyIcon>(main, "myNotifyIcon"), "windowSink");
            return (IntPtr)sink.GetType().GetProperty("Hwnd").GetValue(sink);
        }

        [Fact]
        public void MainShowsTheMainWindowWithItsMenusAndTrayWindow()
        {
            Ui.NewRegistry(true);
            frmMain main = null;
            string[] menus = null;
            // Main blocks in its message loop, so this tick runs inside it. It records the one
            // open frmMain and its top menu texts, then closes the form so Main returns.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                main = Application.OpenForms.OfType<frmMain>().Single();
                menus = main.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray();
                main.Close();
            };
            timer.Start();

            // Main is private and static, so it is found by reflection and given one argument,
            // which the form keeps in stSwitch.
            typeof(frmMain).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { new[] { "/switch" } });

            Assert.Equal(new[] { "&Tools", "&Help" }, menus);
            Assert.Equal("/switch", main.stSwitch);
            Assert.NotEqual(IntPtr.Zero, TrayWindow(main));
        }

        [Fact]
        public void ExitEndsTheProgram()
        {
            Ui.NewRegistry(true);
            var main = new frmMain("");
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                main.mnuToolsExit.PerformClick();
            };
            timer.Start();

            // Returns only once the Exit click has ended the loop, after which the form must be
            // disposed.
            Application.Run(main);

            Assert.True(main.IsDisposed);
        }

        [Fact]
        public void AboutOpensTheAboutWindow()
        {
            using (var main = new frmMain(""))
            {
                main.mnuHelpAbout.PerformClick();

                Form about = Application.OpenForms.OfType<frmAbout>().Single();
                Assert.Equal("mTimeSync", about.Text);
                about.Close();
            }
        }

        [Fact]
        public void TapOnTheTrayIconShowsTheMainWindow()
        {
            Ui.NewRegistry(true);
            using (var main = new frmMain(""))
            {
                main.Show();
                main.Visible = false;
                // SendMessage taking a ref Message is looked up on the internal XplatUI type of
                // the Windows Forms assembly, to hand a message straight to the tray window.
                Type xplatUI = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
                MethodInfo send = xplatUI.GetMethod("SendMessage", BindingFlags.Static | BindingFlags.NonPublic,
                    null, new[] { typeof(Message).MakeByRefType() }, null);

                // wParam 5001 leaves the hidden form hidden, while 5000 with the same left-button
                // lParam shows it again.
                send.Invoke(null, new object[] { Message.Create(TrayWindow(main), MyNotifyIcon.WM_NOTIFY_TRAY, (IntPtr)5001, (IntPtr)MyNotifyIcon.WM_LBUTTONDOWN) });
                Assert.False(main.Visible);

                send.Invoke(null, new object[] { Message.Create(TrayWindow(main), MyNotifyIcon.WM_NOTIFY_TRAY, (IntPtr)5000, (IntPtr)MyNotifyIcon.WM_LBUTTONDOWN) });
                Assert.True(main.Visible);
            }
        }
    }
}
