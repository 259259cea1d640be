/*
 * Forwards logger events to the Windows debug output stream through OutputDebugStringW, making one
 * call for each non-empty line. Each line carries this listener's fixed prefix joined with a
 * per-event tag: "[ERROR]", "[EXCEPTION]", or a leading bracketed tag taken off a message.
 * OnMessage runs ExtractPrefix, then CombinePrefices, then WriteDebugStream. The static
 * OptionDontWriteDebugStream mutes every instance. Equality and hash depend only on the prefix, so
 * Logger.AppendListener's Contains check treats a second listener with the same prefix as a
 * duplicate and does not add it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;

namespace JetBrains.Util {
    public class DebugOutputLogEventListener : ILogEventListener, IEquatable<DebugOutputLogEventListener> {
        protected readonly string myPrefix;
        /// <summary>
        /// Shared by all instances; when true, WriteDebugStream returns before anything is written.
        /// </summary>
        public static bool OptionDontWriteDebugStream = false;

        public DebugOutputLogEventListener([NotNull] string prefix) {
            if (prefix == null) throw new ArgumentNullException("prefix");
            myPrefix = prefix;
        }

        public static void WriteDebugStream([NotNull] string prefix, [NotNull] string body) {
            if (prefix == null) throw new ArgumentNullException("prefix");
            if (body == null) throw new ArgumentNullException("body");

            if (OptionDontWriteDebugStream) return;

            // A non-empty prefix gets one separating space, while an empty prefix stays empty so
            // each line starts directly with the body.
            if (!string.IsNullOrEmpty(prefix))
                prefix += " ";
            // Carriage returns are dropped so that "\r\n" splits cleanly on '\n', and blank pieces
            // are skipped: "a\r\n\r\nb" splits to "a", "", "b", and only "a" and "b" are written.
            var whatToWrite = body.Replace("\r", "");
            foreach (var s in whatToWrite.Split('\n')) {
                if (s.Length == 0) continue;
                Kernel32Dll.OutputDebugStringW(prefix + s + Environment.NewLine);
            }
        }

        /// <summary>
        /// Moves a leading bracketed tag from message into prefix, cutting at the first ']': "[Foo]
        /// bar" gives prefix "[Foo]" and message "bar". Without a leading '[' or any ']', prefix is
        /// "" and message is unchanged.
        /// </summary>
        protected static void ExtractPrefix([NotNull] ref string message, out string prefix) {
            if (message == null) throw new ArgumentNullException("message");

            prefix = "";
            if (string.IsNullOrEmpty(message)) return;
            if (message[0] != '[') return;
            var indexOf = message.IndexOf(']');
            if (indexOf < 0) return;

            prefix = message.Substring(0, indexOf + 1);
            message = message.Substring(indexOf + 1).TrimStart();
        }

        /// <summary>
        /// Joins with a space only when both parts are non-empty: myPrefix "App" with "[ERROR]"
        /// gives "App [ERROR]", and an empty myPrefix gives just "[ERROR]".
        /// </summary>
        private string CombinePrefices(
            [NotNull] string prefix) {
            if (prefix == null) throw new ArgumentNullException("prefix");

            if (!string.IsNullOrEmpty(myPrefix) && !string.IsNullOrEmpty(prefix))
                return myPrefix + " " + prefix;
            return myPrefix + prefix;
        }

        #region Implementation of ILogEventListener

        void ILogEventListener.OnError(string error) {
            WriteDebugStream(CombinePrefices("[ERROR]"), error);
        }

        void ILogEventListener.OnException([NotNull] Exception ex) {
            if (ex == null) throw new ArgumentNullException("ex");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("EXCEPTION: " + ExceptionRenderer.RenderException(ex).Message);

            // The list works as a stack, popping from the end. Null entries are skipped, and a
            // ReflectionTypeLoadException pushes its loader exceptions, so the last loader
            // exception is printed first.
            var queue = new System.Collections.Generic.List<Exception> {ex};
            while (queue.Count > 0) {
                var exception = queue[queue.Count - 1];
                queue.RemoveAt(queue.Count - 1);
                if (exception == null) continue;
                sb.AppendLine(exception.ToString());
                var reflectionTypeLoadException = exception as System.Reflection.ReflectionTypeLoadException;
                if (reflectionTypeLoadException != null && reflectionTypeLoadException.LoaderExceptions != null)
                    queue.AddRange(reflectionTypeLoadException.LoaderExceptions);
            }

            WriteDebugStream(CombinePrefices("[EXCEPTION]"), sb.ToString());
        }

        void ILogEventListener.OnMessage([NotNull] string message, LoggingLevel level) {
            if (message == null) throw new ArgumentNullException("message");

            string prefix;
            ExtractPrefix(ref message, out prefix);
            WriteDebugStream(CombinePrefices(prefix), message);
        }

        #endregion

        #region Implementation of IEquatable<DebugOutputLogEventListener>

        public override bool Equals(object obj) {
            if (ReferenceEquals(this, obj)) return true;
            return Equals(obj as DebugOutputLogEventListener);
        }

        public override int GetHashCode() {
            return myPrefix.GetHashCode();
        }

        public bool Equals(DebugOutputLogEventListener debugOutputLogEventListener) {
            if (debugOutputLogEventListener == null) return false;
            return Equals(myPrefix, debugOutputLogEventListener.myPrefix);
        }

        #endregion
    }
}
