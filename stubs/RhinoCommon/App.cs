// Stands in for the Rhino program's SDK (the application object and message boxes), written for this project.
// The command line is standard output.
using System;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly object s_lock = new object();
        private static string s_lastIdleError;

        public static Version Version => new Version(8, 32, 0, 0);
        public static int ExeVersion => 8;
        public static int ExeServiceRelease => 32;

        public static event EventHandler Idle;

        public static void WriteLine() => Write(System.Environment.NewLine);
        public static void WriteLine(string message) => Write(message + System.Environment.NewLine);
        public static void WriteLine(string format, object arg0) => WriteLine(string.Format(format, arg0));
        public static void WriteLine(string format, object arg0, object arg1) => WriteLine(string.Format(format, arg0, arg1));
        public static void WriteLine(string format, object arg0, object arg1, object arg2) => WriteLine(string.Format(format, arg0, arg1, arg2));
        public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));

        /// <summary>Text without a line end (prompts).</summary>
        internal static void Write(string text)
        {
            lock (s_lock)
            {
                Console.Out.Write(text);
                Console.Out.Flush();
            }
        }

        /// <summary>Raises Idle once. A handler's exception is printed (once while it repeats), never thrown.</summary>
        internal static void RaiseIdle()
        {
            var handlers = Idle;
            if (handlers == null) return;
            foreach (EventHandler h in handlers.GetInvocationList())
            {
                try { h(null, EventArgs.Empty); }
                catch (Exception ex)
                {
                    string msg = ex.ToString();
                    if (msg != s_lastIdleError) WriteLine("Exception in Idle handler: " + msg);
                    s_lastIdleError = msg;
                }
            }
        }
    }
}

namespace Rhino.UI
{
    public static class Dialogs
    {
        /// <summary>No window here: the title and message go to the command line.</summary>
        public static void ShowMessage(string message, string title)
        {
            RhinoApp.WriteLine("[" + title + "] " + message);
        }
    }
}
