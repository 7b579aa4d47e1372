/*
 * Exception that carries a numeric error code alongside its message and exposes that code
 * read-only through ErrorNo.
 */
using System;

namespace drarotix.app
{
    [Serializable]
    public class APIException : Exception
    {
        int error_no;
        public APIException(int err_no, string message) : base(message)
        {
            error_no = err_no;
        }

        public int ErrorNo
        {
            get { return error_no; }
        }
    }
}
