/*
 * Captures an error as a data contract: local time, the calling method's stack frame, a
 * caller-facing message, and the messages and stack traces of an exception and all its inner
 * exceptions. Both shorter constructors forward to the three-argument one, raising the skip count
 * so the recorded frame is still their caller.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace ObteZo.SharePoint.Contract.Exceptions
{
    [DataContract]
    public class SharePointExceptionData
    {
        [DataMember]
        public DateTime Date { get; private set; }

        [DataMember]
        public string SystemMessage { get; private set; }

        [DataMember]
        public string Message { get; private set; }

        [DataMember]
        public string CustomerMessage { get; private set; }

        [DataMember]
        public string MethodName { get; private set; }

        [DataMember]
        public string ServiceStackTraceException { get; private set; }

        /// <summary>
        /// Skip 1 covers this constructor's own frame; with no exception, Message is just the
        /// customer message, or empty.
        /// </summary>
        public SharePointExceptionData(string xiCustomerMessage = "")
            : this(xiCustomerMessage, null, 1)
        {
        }

        /// <summary>
        /// Passes a skip of one more, as the message-only constructor does, so the recorded frame
        /// is this constructor's caller.
        /// </summary>
        public SharePointExceptionData(Exception xiException, int xiSkipFrames = 0)
            : this(string.Empty, xiException, xiSkipFrames + 1)
        {
        }

        public SharePointExceptionData(string xiCustomerMessage, Exception xiException, int xiSkipFrames = 0)
        {
            Date = DateTime.Now;
            CustomerMessage = xiCustomerMessage;

            // Frame 0 is this constructor, so skip 0 records its direct caller; from the
            // message-only constructor, skip 1 lands on frame 2, that constructor's caller. true
            // requests file and line details where available.
            var stackFrame = new StackFrame(xiSkipFrames+1, true);
            MethodName = stackFrame.ToString();

            string systemMessage;
            string serviceStackTraceException;

            CollectExceptionMessages(xiException, out systemMessage, out serviceStackTraceException);

            // A non-empty customer message wins; else the outer exception's message, else empty.
            // E.g. exception "A" with inner "B" and no customer message gives Message "A" and
            // SystemMessage "A" and "B" on separate lines.
            Message = string.IsNullOrEmpty(xiCustomerMessage) ? (xiException != null ? xiException.Message : string.Empty) : xiCustomerMessage; 
            SystemMessage = systemMessage;
            ServiceStackTraceException = serviceStackTraceException;
        }

        public override string ToString()
        {
            var indent = "    ";
            var sb = new System.Text.StringBuilder();
            // Output opens with a line break; Date and Message are not included.
            sb.AppendFormat(Environment.NewLine);

            sb.AppendFormat(indent + "SystemMessage:              {0}{1}", string.IsNullOrEmpty(SystemMessage) ? string.Empty : SystemMessage, Environment.NewLine);
            sb.AppendFormat(indent + "CustomerMessage:            {0}{1}", string.IsNullOrEmpty(CustomerMessage) ? string.Empty : CustomerMessage, Environment.NewLine);
            // No line break is added after MethodName; an empty one prints only the line break.
            sb.AppendFormat(indent + "MethodName:                 {0}", string.IsNullOrEmpty(MethodName) ? Environment.NewLine : MethodName);
            sb.AppendFormat(indent + "ServiceStackTraceException: {0}{1}", string.IsNullOrEmpty(ServiceStackTraceException) ? string.Empty : ServiceStackTraceException, Environment.NewLine);

            return sb.ToString();
        }

        private static void CollectExceptionMessages(Exception xiException, out string xoMessages, out string xoStackTrace)
        {
            var sbMessages = new System.Text.StringBuilder();
            var sbStackTrace = new System.Text.StringBuilder();

            // Walks outer to inner; a null exception leaves both outputs empty, and an empty
            // message or stack trace is skipped on its own, so an exception never thrown still
            // adds its message.
            for (Exception exception = xiException; exception != null; exception = exception.InnerException)
            {
                if (!string.IsNullOrEmpty(exception.Message))
                    sbMessages.Append(exception.Message + Environment.NewLine);

                if (!string.IsNullOrEmpty(exception.StackTrace))
                    sbStackTrace.Append(exception.StackTrace + Environment.NewLine);
            }

            xoMessages = sbMessages.ToString();
            xoStackTrace = sbStackTrace.ToString();
        }
    }
}
