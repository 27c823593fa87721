// Stand-ins for HttpRequestException.StatusCode (.NET 5) and HttpRequestError (.NET 8), which
// net48 lacks. net48's exception carries no status, so StatusCode is null; the error kind is
// read from the WebException underneath, as .NET 8 classifies it.
using System.Net.Sockets;

namespace System.Net.Http;

internal enum HttpRequestError
{
    Unknown, NameResolutionError, ConnectionError, SecureConnectionError, HttpProtocolError,
    ExtendedConnectNotSupported, VersionNegotiationError, UserAuthenticationError, ProxyTunnelError,
    InvalidResponse, ResponseEnded, ConfigurationLimitExceeded,
}

internal static class HttpRequestExceptionMembers
{
    extension(HttpRequestException e)
    {
        public HttpStatusCode? StatusCode => null;

        public HttpRequestError HttpRequestError => e.InnerException switch
        {
            WebException { Status: WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ProxyNameResolutionFailure } => HttpRequestError.NameResolutionError,
            WebException { Status: WebExceptionStatus.ConnectFailure or WebExceptionStatus.ConnectionClosed } => HttpRequestError.ConnectionError,
            WebException { Status: WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure } => HttpRequestError.SecureConnectionError,
            WebException { Status: WebExceptionStatus.ServerProtocolViolation } => HttpRequestError.InvalidResponse,
            WebException { InnerException: SocketException } => HttpRequestError.ConnectionError,
            SocketException => HttpRequestError.ConnectionError,
            _ => HttpRequestError.Unknown,
        };
    }
}
