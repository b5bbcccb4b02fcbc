using System;
using System.Diagnostics;
using System.Text;
using NLog;

namespace ObteZo.Framework
{
    /// <summary>
    /// Logger Class that utilizes NLog as back-end. Simplified code.
    ///
    /// Singleton class that writes strings to a log for finding usage and error cases.
    /// </summary>
    public sealed class Logger : Singleton<Logger>
    {
        /// <summary>
        /// Reference to NLog
        /// </summary>
        private NLog.Logger MyLogger { get; set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public Logger()
        {
            MyLogger = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Collect all the inner messages from an exception
        /// </summary>
        /// <param name="xiException"></param>
        public static string CollectExceptionMessages( Exception xiException )
        {
            string lExceptionMessages = string.Empty;

            StringBuilder lStringBuilder = new StringBuilder();

            for (Exception lException = xiException; !ReferenceEquals(lException, null); lException = lException.InnerException)
            {
                if (string.IsNullOrEmpty(lException.Message) == false)
                {
                    lStringBuilder.Append(lException.Message + Environment.NewLine);
                }
            }

            lExceptionMessages = lStringBuilder.ToString();

            return lExceptionMessages.ToString();
        }

        /// <summary>
        /// Internal function used by the LogException call.
        /// Signature of the LogXXXException should match calling format of SimpleLog(...) where applicable.
        /// </summary>
        /// <param name="xiException"></param>
        /// <param name="xiArguments"></param>
        /// <returns></returns>
        public string LogException(Exception xiException, params object[] xiArguments)
        {
            string lLogMessage = string.Empty;

            // A null exception writes nothing and returns an empty string.
            if(xiException != null)
            {
                StringBuilder lStringBuilder = new StringBuilder();

                foreach(var lItem in xiArguments ?? new object[0])
                {
                    // A null entry in xiArguments gives an empty line.
                    lStringBuilder.Append(lItem);
                    lStringBuilder.Append(Environment.NewLine);
                }
                lStringBuilder.AppendLine(CollectExceptionMessages(xiException));
                {
                    // Frames come from the exception's own stack trace, so they show where it was
                    // thrown, not where it is logged.
                    StackTrace lST = new StackTrace(xiException, true);

                    StackFrame[] lStackFrames = lST.GetFrames();

                    if (lStackFrames != null)
                    {
                        foreach (StackFrame lStackFrame in lStackFrames)
                        {
                            // Each frame appears as [file(method:line)]; file and line are only
                            // present when debug symbols are available.
                            lStringBuilder.AppendFormat("[{0}({1}:{2})]{3}", !string.IsNullOrEmpty(lStackFrame.GetFileName()) ? lStackFrame.GetFileName() : string.Empty, lStackFrame.GetMethod() != null ? lStackFrame.GetMethod().ToString() : string.Empty, lStackFrame.GetFileLineNumber(), Environment.NewLine);
                        }
                    }

                    // Log the error and return the log message
                    MyLogger.Error(lLogMessage = lStringBuilder.ToString());
                }
            }

            return lLogMessage;
        }

        /// <summary>
        /// Generic logger function
        /// </summary>
        /// <param name="xiText"></param>
        /// <param name="xiArguments"></param>
        public void LogTrace(string xiText, params object[] xiArguments)
        {
            try
            {
                // A format error, such as an index beyond the argument count, is caught, and the
                // error is logged instead of the message.
                MyLogger.Info(string.Format(xiText, xiArguments));
            }
            catch (Exception eEx)
            {
                MyLogger.Error(CollectExceptionMessages(eEx));
            }
        }

        public void LogWarning(string xiText, params object[] xiArguments)
        {
            try
            {
                MyLogger.Warn(string.Format(xiText, xiArguments));
            }
            catch (Exception eEx)
            {
                MyLogger.Error(CollectExceptionMessages(eEx));
            }
        }

        public void LogError(string xiText, params object[] xiArguments)
        {
            try
            {
                MyLogger.Error(string.Format(xiText, xiArguments));
            }
            catch (Exception eEx)
            {
                MyLogger.Error(CollectExceptionMessages(eEx));
            }
        }
    }
}
