/*
 * Wraps a console log section in a disposable scope: the constructor writes a begin line through
 * LogManager.Start, messages go to LogManager at the deeper indent, and Dispose closes the section
 * with LogManager.Stop or, after an Error call, LogManager.Fail. A block created with DebugOnly
 * while LogManager.DebugLogging is off writes nothing and opens no section.
 */
using System;

namespace SP.Fenvevan.Core
{
    /// <summary>
    /// Class to handle Logblock
    /// </summary>
    public class LogBlock : IDisposable
    {
        private string _text;
        bool failed = false;
        bool isDebugOnly = true;

        /// <summary>
        /// Logblock object
        /// </summary>
        /// <param name="Text"></param>
        /// <param name="DebugOnly"></param>
        public LogBlock(String Text, Boolean DebugOnly = false)
        {
            isDebugOnly = DebugOnly;
            // Returning before Start leaves _text null and the indent unchanged; the same check in
            // Dispose keeps the matching Stop from running.
            if (isDebugOnly && !LogManager.DebugLogging) return;
            _text = Text;
            LogManager.Start(_text);
        }

        /// <summary>
        /// Information text
        /// </summary>
        /// <param name="Text"></param>
        public void Info(String Text)
        {
            if (isDebugOnly && !LogManager.DebugLogging) return;
            LogManager.Info(Text);
        }

        /// <summary>
        /// Debug text
        /// </summary>
        /// <param name="Text"></param>
        public void Debug(String Text)
        {
            if (isDebugOnly && !LogManager.DebugLogging) return;
            LogManager.Debug(Text);
        }

        /// <summary>
        /// Error code
        /// </summary>
        /// <param name="ex"></param>
        public void Error(Exception ex)
        {
            if (isDebugOnly && !LogManager.DebugLogging) return;

            // Marks the block so Dispose reports Fail instead of Stop.
            failed = true;
            // The stack trace is printed in red, so the prior color is kept and restored
            // afterwards.
            ConsoleColor fx = Console.ForegroundColor;

            LogManager.Error(ex.Message);
            Console.WriteLine();
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(ex.StackTrace);
            Console.WriteLine();
            Console.WriteLine();
            Console.ForegroundColor = fx;
        }

        /// <summary>
        /// Error text
        /// </summary>
        /// <param name="text"></param>
        public void Error(string text)
        {
            failed = true;
            LogManager.Error(text);
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        public void Dispose()
        {
            if (isDebugOnly && !LogManager.DebugLogging) return;

            // Fail and Stop both lower the indent raised by Start, so exactly one of them runs per
            // block.
            if (failed)
            {
                LogManager.Fail(_text);
                return;
            }

            LogManager.Stop(_text);
        }
    }
}
