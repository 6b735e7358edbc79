using System;

namespace DaktylDB.Exceptions
{
    /// <summary>
    /// Base of the program's own errors: the menu loop reports them and goes on.
    /// </summary>
    public class DaktylDBExceptionBase : Exception
    {
        public DaktylDBExceptionBase(string message) : base(message) { }
    }

    /// <summary>The parameter file or a named image is missing from the container folder.</summary>
    public class MissingParamFileException : DaktylDBExceptionBase
    {
        public MissingParamFileException(string message) : base(message) { }
    }

    /// <summary>The parameter file names no fingerprint where one is needed.</summary>
    public class MissingParamFingerprintException : DaktylDBExceptionBase
    {
        public MissingParamFingerprintException(string message) : base(message) { }
    }

    /// <summary>A fingerprint's code has too few clusters to be searched for.</summary>
    public class FingerprintTooSmallException : DaktylDBExceptionBase
    {
        public FingerprintTooSmallException(string message) : base(message) { }
    }

    /// <summary>An image transformation met a case it does not handle.</summary>
    public class OperationNotSupportedException : DaktylDBExceptionBase
    {
        public OperationNotSupportedException(string message) : base(message) { }
    }
}
