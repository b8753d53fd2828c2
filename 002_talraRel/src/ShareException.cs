using System;

namespace talraRel
{
    /// <summary>
    /// Reported when sharing cannot start, e.g. without a share helper or a user.
    /// </summary>
    public class ShareException : Exception
    {
        public ShareException(string message) : base(message)
        {
        }

        public ShareException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
