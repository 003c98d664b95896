/*
 * Carries an error code and message between native calls and managed code, and turns non-OK
 * results into exceptions. A native result arrives as a pointer. FromNative copies its code and
 * message into a managed Status and then calls the free function stored with it, so the native
 * block is gone once FromNative returns. Throw(IntPtr) chains those two steps for callers that
 * only want an exception. The factory methods build statuses on the managed side, and the implicit
 * bool conversion lets a Status be tested directly.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;


namespace Dravario.Base
{
    public struct Status
    {
        /// <summary>
        /// Backed by sbyte because FromNative reads the code from one signed byte of the native
        /// block; values outside this list can still arrive from there.
        /// </summary>
        public enum ErrorCodes : sbyte
        {
            OK                          = 0,
            Unknown                     = 1,
            InvalidArgument             = 2,
            FailedPrecondition          = 3,
            OutOfRange                  = 4,
            NotFound                    = 5,
            AlreadyExists               = 6,
            ResourceExhausted           = 7,
            Unimplemented               = 8,
            Internal                    = 9,
            DataLoss                    = 10,
            IoError                     = 11,
            InvalidFormat               = 12,
            EndOfFile                   = 13,
        };

        /// <summary>
        /// A zero pointer means success and returns without throwing. Any other pointer is consumed
        /// and freed by FromNative before the exception, if any, is thrown.
        /// </summary>
        public static void Throw(IntPtr statusPtr)
        {
            if (statusPtr == IntPtr.Zero)
                return;
            Throw(FromNative(statusPtr));
        }

        /// <summary>
        /// Maps each non-OK code to an exception type.
        /// </summary>
        public static void Throw(Status status)
        {
            // Codes not in ErrorCodes match none of the checks below and return without throwing.
            // FailedPrecondition and OutOfRange both surface as ArgumentOutOfRangeException, and
            // several codes surface as a plain Exception, so callers that need the exact code
            // should inspect the Status instead of catching.
            if (status.IsOK)
                return;

            if (status.IsUnknown)
                throw new Exception(status.Message);

            if (status.IsInvalidArgument)
                throw new ArgumentException(status.Message);

            if (status.IsFailedPrecondition)
                throw new ArgumentOutOfRangeException(status.Message);

            if (status.IsOutOfRange)
                throw new ArgumentOutOfRangeException(status.Message);
            
            if (status.IsNotFound)
                throw new Exception(status.Message);

            if (status.IsAlreadyExists)
                throw new Exception(status.Message);

            if (status.IsResourceExhausted)
                throw new Exception(status.Message);

            if (status.IsUnimplemented)
                throw new NotImplementedException(status.Message);
 
            if (status.IsInternal)
                throw new Exception(status.Message);

            if (status.IsDataLoss)
                throw new Exception(status.Message);

            if (status.IsIoError)
                throw new IOException(status.Message);

            if (status.IsInvalidFormat)
                throw new FormatException(status.Message);

            if (status.IsEndOfFile)
                throw new EndOfStreamException(status.Message);
        }
        
        public ErrorCodes ErrorCode { get { return _errorCode; } }
        public string Message { get { return _message; } }

        public bool IsOK { get { return _errorCode == ErrorCodes.OK; } }
        /// <summary>
        /// Lets `if (status)` read as success; every non-OK code converts to false.
        /// </summary>
        public static implicit operator bool(Status status) => status.IsOK;
        public bool IsUnknown { get { return _errorCode == ErrorCodes.Unknown; } }
        public bool IsInvalidArgument { get { return _errorCode == ErrorCodes.InvalidArgument; } }
        public bool IsFailedPrecondition { get { return _errorCode == ErrorCodes.FailedPrecondition; } }
        public bool IsOutOfRange { get { return _errorCode == ErrorCodes.OutOfRange; } }
        public bool IsNotFound { get { return _errorCode == ErrorCodes.NotFound; } }
        public bool IsAlreadyExists { get { return _errorCode == ErrorCodes.AlreadyExists; } }
        public bool IsResourceExhausted { get { return _errorCode == ErrorCodes.ResourceExhausted; } }
        public bool IsUnimplemented { get { return _errorCode == ErrorCodes.Unimplemented; } }
        public bool IsInternal { get { return _errorCode == ErrorCodes.Internal; } }
        public bool IsDataLoss { get { return _errorCode == ErrorCodes.DataLoss; } }
        public bool IsIoError { get { return _errorCode == ErrorCodes.IoError; } }
        public bool IsInvalidFormat { get { return _errorCode == ErrorCodes.InvalidFormat; } }
        public bool IsEndOfFile { get { return _errorCode == ErrorCodes.EndOfFile; } }

        /// <summary>
        /// Signature of the native free function whose address sits in the first slot of the native
        /// status block.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void FreeStatus(IntPtr statusPtr);

        private ErrorCodes _errorCode;
        private string _message;

        /// <summary>
        /// Parameterless struct constructor, so `new Status()` yields OK with an empty message.
        /// `default(Status)` skips it and leaves the message null, though the code is still OK.
        /// </summary>
        public Status()
        {
            _errorCode = ErrorCodes.OK;
            _message = string.Empty;
        }

        /// <summary>
        /// The pointer addresses two pointer-sized slots: a free function, then a data block. In
        /// the data block, byte 0 is the signed code, bytes 1 to 4 are a big-endian length, and the
        /// message bytes start at offset 5. For example, length bytes 00 00 01 2C give
        /// (((0&lt;&lt;8|0)&lt;&lt;8|1)&lt;&lt;8)|0x2C = 300 message bytes. The string is built
        /// before the free function runs.
        /// </summary>
        public static Status FromNative(IntPtr native)
        {
            if (native == IntPtr.Zero)
                return Status.OK();

            Status status = new Status();
            unsafe {
                IntPtr* ptr0 = (IntPtr*)native;
                IntPtr free  = ptr0[0];
                IntPtr data  = ptr0[1];

                byte* ptr = (byte*)data;
                int length = ptr[1];
                    length = (length << 8) | ptr[2];
                    length = (length << 8) | ptr[3];
                    length = (length << 8) | ptr[4];

                status._errorCode = (ErrorCodes)(sbyte)ptr[0];
                status._message = new string((sbyte*)ptr, 5, length);

                FreeStatus df = Marshal.GetDelegateForFunctionPointer<FreeStatus>(free);
                // Frees the native status with its own function, passing the outer pointer rather
                // than the data pointer; the native pointer must not be used after this.
                df(native);

                return status;
            }
        }

        /// <summary>
        /// Same as new Status(): OK code with an empty message.
        /// </summary>
        public static Status OK() {
            return new Status();
        }

        /// <summary>
        /// With no args the format is kept verbatim, so braces in a plain message are not parsed:
        /// Unknown("{x}") keeps "{x}", while Unknown("key {0}", 7) gives "key 7". Every factory
        /// below follows the same rule.
        /// </summary>
        public static Status Unknown(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.Unknown,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status InvalidArgument(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.InvalidArgument,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status FailedPrecondition(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.FailedPrecondition,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status OutOfRange(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.OutOfRange,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status NotFound(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.NotFound,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status AlreadyExists(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.AlreadyExists,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status ResourceExhausted(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.ResourceExhausted,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status Unimplemented(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.Unimplemented,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status Internal(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.Internal,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status DataLoss(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.DataLoss,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status IoError(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.IoError,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status InvalidFormat(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.InvalidFormat,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }

        public static Status EndOfFile(string format, params object[] args) {
            return new Status() {
                _errorCode = ErrorCodes.EndOfFile,
                _message = args.Length == 0 ? format : string.Format(format, args)
            };
        }
    }
}
