/*
 * Serves as the disposable base of IAgent and IService, with ConnectionFailed passing an Exception
 * to its handlers.
 */
using System;

namespace MELVINIX.ThreatProtection.Interfaces
{
    public interface IConnection : IDisposable
    {
        event EventHandler<Exception> ConnectionFailed;
    }
}
