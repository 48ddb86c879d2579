/*
 * Defines exception types that each carry a fixed custom HRESULT, plus a class of HRESULT
 * constants. Each exception's constructor stamps its own code, so code that catches it, or a COM
 * caller, can tell clipboard and cached-image failures apart by value.
 */
using System;

namespace ImageRecognition
{
    // Extends the existing COM HRESULT errors with JAWS specific errors
    internal class CachedImageMismatchException : Exception
    {
        public CachedImageMismatchException()
        {
            // Setting HResult matters because COM interop reports Exception.HResult as the failing
            // HRESULT when the exception crosses to a COM caller.
            this.HResult = COMError.E_JAWS_LOCATION_1004;
        }
    }

    internal class NoCachedImageException : Exception
    {
        public NoCachedImageException()
        {
            this.HResult = COMError.E_JAWS_LOCATION_1003;
        }
    }

    internal class EmptyClipboardException : Exception
    {
        public EmptyClipboardException()
        {
            this.HResult = COMError.E_JAWS_LOCATION_1002;
        }
    }

    internal class InvalidClipboardFormatException : Exception
    {
        public InvalidClipboardFormatException()
        {
            this.HResult = COMError.E_JAWS_LOCATION_1001;
        }
    }

    internal class BadClipboardException : Exception
    {
        public BadClipboardException()
        {
            this.HResult = COMError.E_JAWS_LOCATION_1000;
        }
    }

    public class COMError
    {
        /// <summary>
        /// unchecked is required because these literals exceed int.MaxValue. The cast wraps them
        /// into negative ints, since failure HRESULTs have the high bit set.
        /// </summary>
        public const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        public const int RPC_E_DISCONNECTED = unchecked((int)0x80010108);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_UNAVAILABLE = unchecked((int)0x800706BA);

        /// <summary>
        /// These five custom codes pair one-to-one with the exceptions above, from 1000 for
        /// BadClipboardException through 1004 for CachedImageMismatchException.
        /// </summary>
        public const int E_JAWS_LOCATION_1000 = unchecked((int)0x847F1000);
        public const int E_JAWS_LOCATION_1001 = unchecked((int)0x847F1001);
        public const int E_JAWS_LOCATION_1002 = unchecked((int)0x847F1002);
        public const int E_JAWS_LOCATION_1003 = unchecked((int)0x847F1003);
        public const int E_JAWS_LOCATION_1004 = unchecked((int)0x847F1004);
    }
}
