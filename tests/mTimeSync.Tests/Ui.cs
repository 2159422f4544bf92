using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mTimeSync.Tests
{
    /// <summary>
    /// Drives the forms as the program joins them: their own handlers and controls, a registry in
    /// a temporary COREDLL_REGISTRY folder, and time servers of the tests' own on 127.0.0.1.
    /// </summary>
    internal static class Ui
    {
        /// <summary>Above 1023, so serving it needs no root, and above 255, so it needs both bytes of its character.</summary>
        public const int Port = 2113;
        public const string Reply = "\n61387 26-12-13 15:23:00 00 0 0   0.0 UTC *\n";
        public const string Format = ".......yy-MM-dd HH:mm:ss";

        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, Members).GetValue(o);
        }

        public static void Call(object o, string method, params object[] args)
        {
            if (args.Length == 0)
                args = new object[] { null, EventArgs.Empty };
            o.GetType().GetMethod(method, Members).Invoke(o, args);
        }

        public static string Text(object form, string control)
        {
            return Get<Control>(form, control).Text;
        }

        /// <summary>A new empty registry; installed, it holds the app key as the installer left it.</summary>
        public static void NewRegistry(bool installed)
        {
            string dir = Path.Combine(Path.GetTempPath(), "mTimeSync.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(installed ? Path.Combine(dir, "HKLM/Software/EvveRix.co.uk/mTimeSync") : dir);
            Environment.SetEnvironmentVariable("COREDLL_REGISTRY", dir);
        }

        /// <summary>Stores settings in the app key as the Options dialog does: numbers as one character.</summary>
        public static void Install(string server, string format, int checkEvery, int syncEvery, int retries)
        {
            NewRegistry(true);
            var reg = new MyRegistry();
            uint key = reg.OpenKey("HKLM", frmMain.stAppKey);
            reg.WriteString(key, "Primary", "REG_SZ", server);
            reg.WriteString(key, "PrimaryFormat", "REG_SZ", format);
            reg.WriteString(key, "Port", "REG_DWORD", ((char)Port).ToString());
            reg.WriteString(key, "CheckEvery", "REG_DWORD", ((char)checkEvery).ToString());
            reg.WriteString(key, "SyncEvery", "REG_DWORD", ((char)syncEvery).ToString());
            reg.WriteString(key, "Retries", "REG_DWORD", ((char)retries).ToString());
            reg.WriteString(key, "Start", "REG_DWORD", "\0");
            reg.CloseKey(key);
        }

        public static void Write(string root, string subKey, string value, string text)
        {
            var reg = new MyRegistry();
            uint key = reg.CreateKey(root, subKey);
            reg.WriteString(key, value, "REG_SZ", text);
            reg.CloseKey(key);
        }

        public static string Read(string root, string subKey, string value)
        {
            var reg = new MyRegistry();
            uint key = reg.OpenKey(root, subKey);
            string text = key == 0 ? null : reg.ReadString(key, value);
            reg.CloseKey(key);
            return text;
        }

        /// <summary>The main window as Main creates it, activated once.</summary>
        public static frmMain Main()
        {
            var main = new frmMain("");
            // Form.Activated needs a window manager; raised here through the form's own OnActivated.
            Call(main, "OnActivated", EventArgs.Empty);
            return main;
        }

        /// <summary>Runs the action and closes the message box it shows; returns its text, or null for none.</summary>
        public static string MessageOf(Action action)
        {
            string text = null;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in new ArrayList(Application.OpenForms))
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        timer.Stop();
                        text = Get<string>(f, "msgbox_text");
                        f.Close();
                    }
            };
            timer.Start();
            action();
            timer.Dispose();
            return text;
        }

        /// <summary>Pumps messages until the condition holds or the seconds run out.</summary>
        public static bool Pump(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>A time server of the test's own: answers one connection with the reply.</summary>
        public static TcpListener Serve(string reply)
        {
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            listener.BeginAcceptTcpClient(ar =>
            {
                try
                {
                    using (TcpClient client = listener.EndAcceptTcpClient(ar))
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(reply);
                        client.GetStream().Write(bytes, 0, bytes.Length);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }, null);
            return listener;
        }
    }
}
