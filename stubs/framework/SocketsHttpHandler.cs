// Stand-in for System.Net.Http.SocketsHttpHandler of .NET Core: on net48 the HttpClientHandler
// does the same work (redirects included).
namespace System.Net.Http;

internal sealed class SocketsHttpHandler : HttpClientHandler;
