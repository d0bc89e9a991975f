// Stand-in for the script-engine host's interface (the host itself is not part of this project).
// Reportable is the base class the host hands its reports through; here every report is written
// as a line on the console: the reporter's Name, the level and the formatted text.
using System;

namespace ScriptEngineInterface
{
    /// <summary>
    /// Base class of a component that reports started and finished items, progress and messages
    /// to the host.
    /// </summary>
    public abstract class Reportable
    {
        /// <summary>
        /// Gets the name the reports are made under.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Reports that an item of work has started.
        /// </summary>
        protected void OnItemStarted()
        {
            Report("START", "Arbetet startar.");
        }

        /// <summary>
        /// Reports that an item of work has finished.
        /// </summary>
        protected void OnItemFinished()
        {
            Report("KLAR", "Arbetet är klart.");
        }

        /// <summary>
        /// Reports the progress of the current item, from 0 to 1.
        /// </summary>
        protected void OnProgressUpdate(float progress)
        {
            Report("PROGRESS", string.Format("{0:0}%", progress * 100));
        }

        protected void OnInfo(string format, params object[] args)
        {
            Report("INFO", Format(format, args));
        }

        protected void OnDebug(string format, params object[] args)
        {
            Report("DEBUG", Format(format, args));
        }

        protected void OnWarn(string format, params object[] args)
        {
            Report("WARN", Format(format, args));
        }

        protected void OnError(string format, Exception e, params object[] args)
        {
            Report("ERROR", Format(format, args) + (e == null ? string.Empty : " (" + e.Message + ")"));
        }

        /// <summary>
        /// A text given without arguments is reported as it is, so braces in it are kept.
        /// </summary>
        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }

        private void Report(string level, string text)
        {
            Console.WriteLine("[{0}] {1}: {2}", Name, level, text);
        }
    }
}
