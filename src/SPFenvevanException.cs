using System;

namespace SP.Fenvevan.Core
{
    /// <summary>
    /// Error raised by a package run
    /// </summary>
    public class SPFenvevanException : Exception
    {
        /// <summary>
        /// New exception with a message
        /// </summary>
        /// <param name="message"></param>
        public SPFenvevanException(string message) : base(message)
        { }

        /// <summary>
        /// New exception with a message and the error that caused it
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public SPFenvevanException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
