using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ZenveTro
{
    internal static class WebConnectionPolicy
    {
        // The server's web app, HTTPS first. A host given with a scheme (and port) is kept as given.
        public static Uri BuildWebhardUri(string host)
        {
            string text = host.Trim();
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                return uri;
            return new UriBuilder(Uri.UriSchemeHttps, text.Trim('/')).Uri;
        }

        // Only a transport failure (connect, TLS, name resolution, timeout) may retry over HTTP;
        // a credential failure or any HTTP status answer never does.
        public static bool CanFallbackToHttp(Exception ex, bool webdavCredentialFailure)
        {
            if (webdavCredentialFailure) return false;
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                switch (e)
                {
                    case HttpRequestException { StatusCode: not null }:
                        return false;
                    case HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError
                        or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError }:
                    case SocketException or AuthenticationException or TimeoutException:
                        return true;
                }
            }
            return false;
        }
    }
}
