// Stand-in for Enterprise Library's Logging and Exception Handling blocks: the two calls the program makes.
using System;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(string message, string category, int priority)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] ({2}) {3}", DateTime.Now, category, priority, message);
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.ExceptionHandling
{
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    public static class ExceptionPolicy
    {
        /// <summary>
        /// Logs the exception under the policy's name and answers false: the policy swallows it.
        /// </summary>
        public static bool HandleException(Exception exceptionToHandle, string policyName)
        {
            Logger.Write(string.Format("{0}: {1}: {2}\r\n{3}", policyName, exceptionToHandle.GetType().FullName,
                                       exceptionToHandle.Message, exceptionToHandle.StackTrace), policyName, 1);
            return false;
        }
    }
}
