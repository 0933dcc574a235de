/*
 * Five exception types that only pass a message to Exception, so a catch clause can pick the case
 * by type instead of by reading the message text.
 */
namespace DrariRex.Services
{
    public class RALVORIA_HttpForbiddenException : Exception
    {
        public RALVORIA_HttpForbiddenException(string message) : base(message) { }
    }

    public class RALVORIA_RequestedFormatIsNotAvailable : Exception
    {
        public RALVORIA_RequestedFormatIsNotAvailable(string message) : base(message) { }
    }

    public class RALVORIA_RefreshedFormatIsNotAvailable : Exception
    {
        public RALVORIA_RefreshedFormatIsNotAvailable(string message) : base(message) { }
    }

    public class RALVORIA_CookieAuthenticationRequiredException : Exception
    {
        public RALVORIA_CookieAuthenticationRequiredException(string message) : base(message) { }
    }

    public class RALVORIA_CookieUsingException : Exception
    {
        public RALVORIA_CookieUsingException(string message) : base(message) { }
    }
}
