using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cappy {
    /// <summary>
    /// A hidden window that serves two low-level duties: receiving the global
    /// hotkey's WM_HOTKEY notification and receiving command strings pushed from
    /// a second process through WM_COPYDATA.
    /// </summary>
    class MessageWindow : NativeWindow, IDisposable {
        private const string Title = "Cappy.MessageWindow";
        public event Action HotkeyPressed;
        public event Action<string> CommandReceived;
        private bool registered;

        public MessageWindow() {
            CreateHandle(new CreateParams { Caption = Title });
        }

        /// <summary>
        /// Does nothing when no window with this title exists; the command is then dropped without
        /// notice.
        /// </summary>
        public static void Send(string command, string title = Title) {
            IntPtr other = Native.FindWindow(null, title);
            if (other == IntPtr.Zero) return;
            // Lets the running instance bring itself to the foreground.
            Native.AllowSetForegroundWindow(-1);

            IntPtr ptr = Marshal.StringToHGlobalUni(command);
            try {
                Native.COPYDATASTRUCT data = new Native.COPYDATASTRUCT();
                data.dwData = IntPtr.Zero;
                // The byte count includes the terminating null: for "show", (4 + 1) * 2 gives 10
                // bytes.
                data.cbData = (command.Length + 1) * 2;
                data.lpData = ptr;
                // SendMessage blocks until the receiver has handled it
                Native.SendMessage(other, Native.WM_COPYDATA, IntPtr.Zero, ref data);
            } finally {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public bool RegisterHotkey(uint modifiers, Keys key) {
            UnregisterHotkey();
            // MOD_NOREPEAT stops a held key from firing over and over. Id 1 is the only hotkey
            // this window uses, so registering again first frees the old one.
            registered = Native.RegisterHotKey(Handle, 1, modifiers | Native.MOD_NOREPEAT, (uint)key);
            return registered;
        }

        public void UnregisterHotkey() {
            if (registered) Native.UnregisterHotKey(Handle, 1);
            registered = false;
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == Native.WM_HOTKEY) {
                if (HotkeyPressed != null) HotkeyPressed();
            } else if (m.Msg == Native.WM_COPYDATA) {
                Native.COPYDATASTRUCT data = (Native.COPYDATASTRUCT)Marshal.PtrToStructure(
                    m.LParam, typeof(Native.COPYDATASTRUCT));
                // The string must be copied here, because the sender frees its memory as soon as
                // SendMessage returns.
                string command = Marshal.PtrToStringUni(data.lpData);
                // Defer delivery: acting synchronously here would stall our
                // caller, which is still blocked inside its SendMessage.
                m.Result = (IntPtr)1;
                if (CommandReceived != null) {
                    Timer deliver = new Timer { Interval = 1 };
                    deliver.Tick += delegate {
                        // A one-shot timer: disposed before delivery so a slow or throwing handler
                        // cannot make it fire again.
                        deliver.Dispose();
                        CommandReceived(command);
                    };
                    deliver.Start();
                }
                return;
            }
            base.WndProc(ref m);
        }

        public void Dispose() {
            UnregisterHotkey();
            // Mono's DestroyHandle takes every window for a control's and throws for this one,
            // which would stop the app from exiting.
            try { DestroyHandle(); } catch (InvalidCastException) { }
        }
    }
}
