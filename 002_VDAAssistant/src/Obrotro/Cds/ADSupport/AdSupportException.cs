using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Obrotro.Cds.ADSupport
{
    /// <summary>
    /// Exception raised when there are problems dealing with AD.
    /// </summary>
    public class AdSupportException : Exception
    {
        /// <summary>
        /// The DN or path of the object involved. When this is empty, Message says "unknown
        /// object".
        /// </summary>
        private readonly string _mObjectDn;

        /// <summary>
        /// Constructs a new error instance.
        /// </summary>
        /// <param name="error">The error type.</param>
        public AdSupportException(AdSupportError error) : this(error, string.Empty, null)
        {
        }

        /// <summary>
        /// Constructs a new error instance.
        /// </summary>
        /// <param name="error">The error type.</param>
        /// <param name="innerException">The inner exception.</param>
        public AdSupportException(AdSupportError error, Exception innerException) : this(error, string.Empty, innerException)
        {
        }

        /// <summary>
        /// Constructs a new error instance.
        /// </summary>
        /// <param name="error">The error type.</param>
        /// <param name="objectDn">The DN of the object causing the error.</param>
        /// <param name="innerException">The inner exception.</param>
        public AdSupportException(AdSupportError error, string objectDn, Exception innerException)
            : base(null, innerException)
        {
            // A null base message is passed because Message is overridden and built from Error,
            // the object DN and the COM code.
            Error = error;
            _mObjectDn = objectDn;
        }

        /// <summary>
        /// The COM error code of the inner exception, if there was one.
        /// </summary>
        public Int32? ComErrorCode
        {
            // Only a COMException inner exception, including DirectoryServicesCOMException, yields
            // a code. Any other inner exception, or none, gives null.
            get
            {
                if (null != InnerException)
                {
                    COMException comException = InnerException as System.Runtime.InteropServices.COMException;
                    if (null != comException)
                    {
                        return comException.ErrorCode;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The error type.
        /// </summary>
        public AdSupportError Error { get; private set; }

        /// <summary>
        /// Example: InvalidBaseOuStructure on "CN=Controllers" with no COM code gives "Error:
        /// InvalidBaseOuStructure on CN=Controllers". With a COM code, a newline and "COM Error
        /// Code : " are appended, followed by the code in uppercase hex. A negative code prints as
        /// its 32-bit form.
        /// </summary>
        public override string Message
        {
            get
            {
                string comError = null;
                if (ComErrorCode.HasValue)
                {
                    comError = string.Format(CultureInfo.InvariantCulture, "\nCOM Error Code : {0:X}", ComErrorCode);
                }
                if (string.IsNullOrEmpty(_mObjectDn))
                {
                    return string.Format(
                                CultureInfo.InvariantCulture,
                                "Error: {0} on unknown object{1}",
                                Error,
                                comError);
                }
                return string.Format(
                                CultureInfo.InvariantCulture,
                                "Error: {0} on {1}{2}",
                                Error,
                                _mObjectDn,
                                comError);
            }
        }
    }
}
