using System;
using System.Text;
using NLog;
using System.Diagnostics;

namespace ObteZo.Framework
{
    /// <summary>
    /// Shared through Singleton&lt;Logger&gt;.Instance, so every caller writes through one NLog
    /// logger.
    /// </summary>
    public sealed class Logger : Singleton<Logger>
    {
        /// <summary>
        /// Initializes a new instance of the class
        /// </summary>
        public Logger()
        {
            this.MyLogger = NLog.LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// The logger
        /// </summary>
        private NLog.Logger MyLogger { get; set; }

        /// <summary>
        /// Collects Exception messages from exception and innner exceptions.
        /// </summary>
        /// <param name="xiException">exception</param>
        /// <returns>returns collected exception messages</returns>
        public static string CollectExceptionMessages(Exception xiException)
        {
            string result = string.Empty;

            StringBuilder exceptionMessages = new StringBuilder();

            Exception exception = xiException;
            // The walk goes from outer to innermost exception and writes one line per non-empty
            // message; a null argument gives an empty string.
            while (!object.ReferenceEquals(exception, null))
            {
                if (!string.IsNullOrEmpty(exception.Message))
                {
                    exceptionMessages.Append(exception.Message + Environment.NewLine);
                }

                // get inner-exception
                exception = exception.InnerException;
            }

            result = exceptionMessages.ToString();

            return result.ToString();
        }

        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="xiException">The exception.</param>
        /// <param name="xiArguments">The arguments.</param>
        /// <returns>Exception message</returns>
        public string LogException(Exception xiException, params object[] xiArguments)
        {
            string result = string.Empty;
            if (xiException != null)
            {
                StringBuilder traceMessage = new StringBuilder();
                // Each argument becomes one line. The arguments are not format parameters, and a
                // null item gives an empty line.
                foreach (var item in xiArguments ?? new object[0])
                {
                    traceMessage.Append(item);
                    traceMessage.Append(Environment.NewLine);
                }

                // The message chain comes before the frames, and AppendLine adds a blank line
                // after the message's own trailing newline.
                traceMessage.AppendLine(CollectExceptionMessages(xiException));

                // Source file and line numbers need PDBs; without them the file is empty and the
                // line is 0.
                StackTrace stackTrace = new StackTrace(xiException, true);
                StackFrame[] stackFrames = stackTrace.GetFrames();
                if (stackFrames != null)
                {
                    foreach (StackFrame stackFrame in stackFrames)
                    {
                        // Each frame is written as [file(method:line)].
                        traceMessage.AppendFormat("[{0}({1}:{2})]{3}"
                        , !string.IsNullOrEmpty(stackFrame.GetFileName()) ? stackFrame.GetFileName() : string.Empty
                        , stackFrame.GetMethod() != null ? stackFrame.GetMethod().ToString() : string.Empty
                        , stackFrame.GetFileLineNumber()
                        , Environment.NewLine);
                    }
                }

                result = traceMessage.ToString();
                // When the exception is null nothing is logged and an empty string is returned.
                MyLogger.Error(result);
            }


            return result;
        }

        public void LogTrace(string xiText, params object[] xiArguments)
        {
            try
            {
                // A format error, such as "{1}" with one argument, is caught and logged as an
                // error instead of reaching the caller.
                MyLogger.Info(string.Format(xiText, xiArguments));
            }
            catch (Exception traceException)
            {
                MyLogger.Error(CollectExceptionMessages(traceException));
            }
        }

        /// <summary>
        /// Logs warning.
        /// </summary>
        /// <param name="xiText">The xi text.</param>
        /// <param name="xiArguments">The xi arguments.</param>
        public void LogWarning(string xiText, params object[] xiArguments)
        {
            try
            {
                MyLogger.Warn(string.Format(xiText, xiArguments));
            }
            catch (Exception traceException)
            {
                MyLogger.Error(CollectExceptionMessages(traceException));
            }
        }

        /// <summary>
        /// Logs error.
        /// </summary>
        /// <param name="xiText">The xi text.</param>
        /// <param name="xiArguments">The xi arguments.</param>
        public void LogError(string xiText, params object[] xiArguments)
        {
            try
            {
                MyLogger.Error(string.Format(xiText, xiArguments));
            }
            catch (Exception traceException)
            {
                MyLogger.Error(CollectExceptionMessages(traceException));
            }
        }
    }
}
