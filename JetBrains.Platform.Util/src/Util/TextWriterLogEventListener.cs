/*
 * Logger listener that writes each message and rendered exception to a TextWriter as a
 * timestamped, thread-tagged, indented line, flushing after every line. It also records whether
 * any error or exception arrived. PushToLogger registers it with Logger, and CreateFileLogger
 * opens a per-identity file in the log folder and registers at once. Dispose terminates the
 * lifetime, which owns both the writer and the registration.
 */
using System;
using System.IO;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util {
    public class TextWriterLogEventListener : ILogEventListener, IDisposable {
        private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime
            Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(JetBrains.DataFlow.EternalLifetime.Instance);

        /// <summary>
        /// Holds the registration handle from Logger.AppendListener, so that terminating
        /// Disposables also unregisters this listener.
        /// </summary>
        private readonly SingleDisposable myPushToLogger = new SingleDisposable();
        private readonly TextWriter myWriter;
        private bool myWereErrors;

        public TextWriterLogEventListener([NotNull] TextWriter writer) {
            if (writer == null) throw new ArgumentNullException("writer");

            myWriter = writer;
            Disposables.Add(myWriter);
            Disposables.Add(myPushToLogger);
        }

        public bool WereErrors {
            get { return myWereErrors; }
        }


        /// <summary>
        /// The file name is the shared log base name plus the identity: identity "Tests" gives
        /// "&lt;base&gt;.Tests.log" inside Logger.LogFolderPath, and the folder is created if
        /// needed.
        /// </summary>
        public static TextWriterLogEventListener CreateFileLogger([NotNull] string identity) {
            if (identity == null) throw new ArgumentNullException("identity");

            if (StringUtil.IsEmpty(identity)) {
                throw new InvalidOperationException(string.Format("The identity must not be an empty string."));
            }

            FileSystemPath dir = Logger.LogFolderPath;

            dir.CreateDirectory();

            var logFile = dir.Combine(Logger.GetLogFileNameWithoutExtension() + "." + identity + "." + Logger.LogFileExt);

            var outStream = logFile.OpenFileForAppendExclusive();
            TextWriter textWriter = TextWriter.Synchronized(new StreamWriter(outStream));
            var textWriterLogEventListener = new TextWriterLogEventListener(textWriter);
            textWriterLogEventListener.PushToLogger();
            return textWriterLogEventListener;
        }

        [NotNull]
        public IDisposable PushToLogger() {
            return myPushToLogger.Put(() => Logger.AppendListener(this));
        }

        private void Log(object s) {
            try {
                myWriter.WriteLine(Logger.GetCurrentPad() + s);
                myWriter.Flush();
            }
            catch (ObjectDisposedException) {
                // Ignore if the listener has been disposed
            }
        }

        #region Implementation of ILogEventListener

        /// <summary>
        /// Only sets the flag, because Logger.LogError already sends "ERROR: message" through
        /// LogMessage and then an exception through OnException, so writing here would repeat the
        /// text.
        /// </summary>
        public void OnError(string error) {
            myWereErrors = true;
        }

        public void OnException(Exception ex) {
            myWereErrors = true;
            OnMessage(ExceptionRenderer.RenderException(ex).FullText, LoggingLevel.NORMAL);
        }

        public void OnMessage(string message, LoggingLevel level) {
            DateTime dt = DateTime.Now;
            // Produces lines like "14:03:07.045: Thread:5: text", with the milliseconds padded to
            // three digits and the time in the current culture's long time format.
            Log(string.Format("{0:T}.{3:000}: Thread:{1}: {2}", dt, Thread.CurrentThread.ManagedThreadId, message,
                              dt.Millisecond));
        }

        #endregion


        public void Dispose() {
            Disposables.Terminate();
        }
    }
}
