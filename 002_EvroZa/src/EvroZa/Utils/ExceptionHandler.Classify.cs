/*
 * Classifies failures in two ways. The handler reports the reason carried by an
 * Office365ExistException that ended the job. The static helpers test an exception and each of its
 * inner exceptions for sign-in, address and permission errors, by type, HResult or message text.
 * DoesRetry rules those classes out before asking the handler factory.
 */
using System;
using System.Net;
using Pellara.Office365.Exchange.Ex;

namespace EvroZa.Utils
{
    public partial class DefaultExceptionHandler
    {
        /// <summary>
        /// True when the job was terminated by an Office365ExistException; gives its reason.
        /// </summary>
        public bool GetExistReason(ref ExistReason existReason)
        {
            // A canceled job, or one that was not ended by a terminating exception, reports no
            // reason. In that case existReason keeps whatever value the caller passed in.
            if (_isCanceled || !_isTerminateTask)
            {
                return false;
            }
            // The first Office365ExistException found in the InnerException chain wins.
            for (var e = _terminateException; e != null; e = e.InnerException)
            {
                var exist = e as Office365ExistException;
                if (exist != null)
                {
                    existReason = exist.ExistReason;
                    return true;
                }
            }
            return false;
        }
    }

    public static partial class ExceptionHandler
    {
        // HResult of "The sign-in name or password does not match one in the Microsoft account system."
        private const int InvalidUsernameOrPasswordHResult = -2147186655;

        private static bool Any(Exception ex, Func<Exception, bool> test)
        {
            // Only InnerException is followed, so for an AggregateException only its first inner
            // exception is tested. A null ex gives false.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (test(e))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Has(Exception e, string text)
        {
            // This is a case-insensitive substring test. For example, "ACCESS DENIED for user"
            // matches "Access denied".
            return e.Message != null && e.Message.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsInvalidUsernameOrPassword(Exception ex)
        {
            return Any(ex, e => e.HResult == InvalidUsernameOrPasswordHResult || Has(e, "password does not match"));
        }

        public static bool IsLogonPasswordExpired(Exception ex)
        {
            return Any(ex, e => Has(e, "password has expired") || Has(e, "password is expired"));
        }

        public static bool IsInvalidAddress(Exception ex)
        {
            // A DNS name resolution failure counts as a bad address; other WebException statuses
            // do not.
            return Any(ex, e => e is UriFormatException || Has(e, "(404) Not Found")
                || (e is WebException && ((WebException)e).Status == WebExceptionStatus.NameResolutionFailure));
        }

        public static bool IsAccessDenied(Exception ex)
        {
            return Any(ex, e => e is UnauthorizedAccessException || Has(e, "Access denied") || Has(e, "(401) Unauthorized") || Has(e, "(403) Forbidden"));
        }

        /// <summary>
        /// Whether the failed action is worth another try: not for sign-in, address or permission errors, nor when the handler says no.
        /// </summary>
        public static bool DoesRetry(this Exception e)
        {
            // These checks come first, so such errors never reach the factory's Retry.
            if (IsInvalidUsernameOrPassword(e) || IsLogonPasswordExpired(e) || IsInvalidAddress(e) || IsAccessDenied(e))
            {
                return false;
            }
            return Util.ExceptionHandlerFactory.Instance.Retry(e);
        }
    }
}
