using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace MELVINIX.Updates.Providers.Sparkle;

internal partial class AppCastXmlUpdateProvider
{
    /// <summary>
    /// Tells whether a failed download attempt broke on the transport (connection refused or reset,
    /// the response cut off while reading, a timeout) and so may succeed when tried again.
    /// Cancellation and HTTP error statuses are not transient.
    /// </summary>
    private static bool IsTransientTransportFailure(Exception exception)
    {
        for (var e = exception; e != null; e = e.InnerException)
        {
            if (e is SocketException || e is HttpIOException || e is TimeoutException)
            {
                return true;
            }
        }

        return false;
    }
}
