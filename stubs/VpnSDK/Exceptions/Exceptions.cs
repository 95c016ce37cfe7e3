// Stand-in for the maker's VpnSDK: the exceptions the program catches, with the properties it reads.
using VpnSDK.Enums;

namespace VpnSDK
{
    /// <summary>
    /// The VPN API refused a request; ErrorType says why.
    /// </summary>
    public class APIException : Exception
    {
        public APIException(ApiErrorType errorType, string message = null, Exception innerException = null)
            : base(message ?? errorType.ToString(), innerException)
        {
            ErrorType = errorType;
        }

        public ApiErrorType ErrorType { get; }
    }

    /// <summary>
    /// The link checker API refused or failed a request.
    /// </summary>
    public class LinkAnalysisException : APIException
    {
        public LinkAnalysisException(ApiErrorType errorType, string message = null)
            : base(errorType, message)
        {
        }
    }

    /// <summary>
    /// A double-hop connection could not be set up.
    /// </summary>
    public class DoubleHopException : APIException
    {
        public DoubleHopException(ApiErrorType errorType, string message = null)
            : base(errorType, message)
        {
        }
    }

    /// <summary>
    /// The location to connect to is not a usable server.
    /// </summary>
    public class InvalidServerException : Exception
    {
        public InvalidServerException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The account may not connect (closed, suspended...).
    /// </summary>
    public class InvalidAccountException : Exception
    {
        public InvalidAccountException(AccountStatus accountStatus)
            : base($"The account is {accountStatus}.")
        {
            AccountStatus = accountStatus;
        }

        public AccountStatus AccountStatus { get; }
    }

    public class ApiTimeoutException : Exception
    {
        public ApiTimeoutException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// None of the API addresses the SDK was built with can be reached.
    /// </summary>
    public class EndpointsUnreachableException : Exception
    {
        public EndpointsUnreachableException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The server list could not be read.
    /// </summary>
    public class ServerListException : Exception
    {
        public ServerListException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A connection attempt failed; QuantumEncryptionError holds the post-quantum handshake failure, if any.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception quantumEncryptionError = null)
            : base(message, quantumEncryptionError)
        {
            QuantumEncryptionError = quantumEncryptionError;
        }

        public Exception QuantumEncryptionError { get; }
    }

    public class QuantumEncryptionDisabledException : Exception
    {
        public QuantumEncryptionDisabledException(string message)
            : base(message)
        {
        }
    }

    public class VPNAuthenticationException : Exception
    {
        public VPNAuthenticationException(string message)
            : base(message)
        {
        }
    }

    public class TapAdapterException : Exception
    {
        public TapAdapterException(string message)
            : base(message)
        {
        }
    }

    public class UnsupportedProtocolException : Exception
    {
        public UnsupportedProtocolException(string message)
            : base(message)
        {
        }
    }

    public class VpnHostServiceFileNotFoundException : Exception
    {
        public VpnHostServiceFileNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The sign-in service refused the request (no valid session).
    /// </summary>
    public class OAuthException : Exception
    {
        public OAuthException(string message)
            : base(message)
        {
        }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message)
            : base(message)
        {
        }
    }
}
