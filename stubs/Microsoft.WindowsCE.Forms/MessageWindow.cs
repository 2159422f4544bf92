// Stand-in for the Compact Framework's MessageWindow: a real hidden window, built on
// System.Windows.Forms.NativeWindow, that hands every message it gets to WndProc(ref Message).
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public class MessageWindow
    {
        private readonly Sink sink;

        public MessageWindow()
        {
            sink = new Sink(this);
            // Mono's Windows Forms needs a caption to create the window.
            sink.CreateHandle(new CreateParams { Caption = "" });
        }

        public IntPtr Hwnd
        {
            get { return sink.Handle; }
        }

        protected virtual void WndProc(ref Message m)
        {
        }

        private class Sink : NativeWindow
        {
            private readonly MessageWindow owner;

            public Sink(MessageWindow owner)
            {
                this.owner = owner;
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                Message msg = new Message(m.Msg, m.WParam, m.LParam);
                owner.WndProc(ref msg);
                base.WndProc(ref m);
            }
        }
    }

    public struct Message
    {
        internal Message(int msg, IntPtr wParam, IntPtr lParam)
        {
            Msg = msg;
            WParam = wParam;
            LParam = lParam;
        }

        public int Msg { get; private set; }
        public IntPtr WParam { get; private set; }
        public IntPtr LParam { get; private set; }
    }

    // Stand-in for the Compact Framework's soft input panel: there is none here.
    public class InputPanel
    {
    }
}
