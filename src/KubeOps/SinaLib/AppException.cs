/*
 * Exception that logs its message as an error under "sina" when it is constructed; when an inner
 * exception is given, the inner message is logged at debug level first.
 */
using Mivavia.Logging;
using System;

namespace KubeOps.SinaLib
{
    /// <summary>
    /// Application-wide exception type, containing also the inner exception
    /// </summary>
    public class AppException : Exception
    {
        Manager Log = Manager.Instance;

        public AppException(int errorNumber, String message) : base(message)
        {
            Log.Error("sina", message, false);
        }
        public AppException(int errorNumber, String message, Exception inner) : base(message, inner)
        {
            Log.Debug3("sina", inner.Message, false);
            Log.Error("sina", message, false);
        }
    }
}
