using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Milerel.Logging
{
    /// <summary>
    /// Logger of one class, handing on to log4net
    /// </summary>
    public class Logger
    {
        private readonly log4net.ILog _log;

        internal Logger(Type type)
        {
            _log = log4net.LogManager.GetLogger(type);
        }

        public void Trace(string message)
        {
            _log.Debug(message);
        }

        public void Debug(string format, params object[] args)
        {
            _log.DebugFormat(format, args);
        }

        public void Info(string message)
        {
            _log.Info(message);
        }

        public void Warn(string message)
        {
            _log.Warn(message);
        }

        public void WarnException(string message, Exception exception)
        {
            _log.Warn(message, exception);
        }

        public void Error(string format, params object[] args)
        {
            _log.ErrorFormat(format, args);
        }

        public void ErrorException(string message, Exception exception)
        {
            _log.Error(message, exception);
        }
    }

    public static class LogManager
    {
        /// <summary>
        /// Logger named after the class that calls this method
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger GetCurrentClassLogger()
        {
            return new Logger(new StackFrame(1, false).GetMethod().DeclaringType);
        }
    }
}
