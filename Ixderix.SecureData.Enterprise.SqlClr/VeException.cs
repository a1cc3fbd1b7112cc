using System;
using System.Diagnostics;

namespace Ixderix.SecureData.Enterprise.SqlClr
{
    public class VeException : Exception
    {
        #region Properties
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _ErrorCode = 1;

        // ErrorCode exposes the unmangled error code directly.
        public int ErrorCode { get { return _ErrorCode; } }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _ErrorStack;

        // DetailedMessage adds the StackTrace debug information
        // to the human-readable description of the error.
        public string DetailedMessage
        {
            get
            {
                if (_ErrorStack == null)
                {
                    return this.Message;
                }
                else
                {
                    return this.Message + "\r\n" + "Details: " + _ErrorStack;
                }
            }
        }

        #endregion

        #region Constructors

        // basic constructor -- pick error code afterward if not known
        internal VeException(string message) : base(message) { }

        // mid-level constructor,
        // retains the original error code; without a message
        // the library's description of the error code is used
        internal VeException(string message, int ErrorCode) :
            base(CreateWrappedMessage(message, ErrorCode))
        {
            _ErrorCode = ErrorCode;
        }

        // basic constructor, 
        // adds stack trace to mid-level constructor
        internal VeException(string message, int ErrorCode, string details) :
            base(CreateWrappedMessage(message, ErrorCode))
        {
            _ErrorCode = ErrorCode;
            _ErrorStack = details;
        }

        // standard .NET constructor
        internal VeException(string message, Exception innerException) :
            base(message, innerException) { }

        #endregion


        #region Native Wrappers
        internal static string CreateWrappedMessage(string message, int ErrorCode)
        {
            string tmpmsg = null;

            if (message == null)
            {
                SimpleAPINative.SimpleAPIGetErrorCodeString(ErrorCode, out tmpmsg);
            }
            else
            {
                tmpmsg = message;
            }

            return tmpmsg;
        }
        #endregion
    }

    #region Internal exception subclasses
    internal class VeLogicError : VeException
    {
        internal VeLogicError() : base(ErrorStrings.LogicError) { }
    }
    #endregion
}
