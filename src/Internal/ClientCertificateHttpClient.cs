/*
 * Posts a string body over HTTP while presenting a fixed set of client certificates, and returns
 * the response body as a string. UploadString builds a POST from the Encoding, ContentType and
 * Headers fields and hands it to SendRequest, which follows 3xx redirects itself so that each hop
 * re-posts the same message and is logged. Every call blocks on the async HttpClient API and
 * builds a fresh handler and client, so no connection is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Sustainsys.Saml2.Internal;

public class ClientCertificateHttpClient : IDisposable
{
    private readonly X509Certificate2[] certificates;

    public ILoggerAdapter Logger = null;
    /// <summary>
    /// Copied onto each request by UploadString; names a request cannot carry are logged and
    /// skipped.
    /// </summary>
    public readonly WebHeaderCollection Headers = new WebHeaderCollection();
    public Encoding Encoding = Encoding.UTF8;
    /// <summary>
    /// Gets the value of the Content-Type HTTP header.
    /// </summary>
    public string ContentType { get; internal set; } = "text/xml";

    /// <summary>
    /// A null sequence gives no certificates and null entries are dropped, so requests go out
    /// without a client certificate when none remain.
    /// </summary>
    public ClientCertificateHttpClient(IEnumerable<X509Certificate2> certificates)
    {
        this.certificates = (certificates ?? Array.Empty<X509Certificate2>())
            .Where(c => c != null)
            .ToArray();
    }

    /// <summary>
    /// Has nothing to release: SendRequest creates and disposes its own handler and client per
    /// call, and the certificates are left for the caller to dispose.
    /// </summary>
    public void Dispose()
    {
    }

    public string UploadString(Uri destination, string message)
    {
        var request = new HttpRequestMessage
        {
            RequestUri = destination,
            Content = new StringContent(message, Encoding, ContentType),
            Method = HttpMethod.Post
        };

        // Content headers such as Content-Type are refused by request.Headers, so
        // TryAddWithoutValidation returns false for them; the body's type always comes from
        // ContentType.
        for (int i = 0; i < Headers.Count; i++)
        {
            string headerName = Headers.GetKey(i);
            var values = Headers.GetValues(i);
            if(!request.Headers.TryAddWithoutValidation(headerName, values))
                Logger?.WriteVerbose($"Could not add header {headerName} with values {string.Join(",", values)}");
        }

        var response = SendRequest(request, message);
        var responseMessage = response.Content.ReadAsStringAsync().Result;

        Logger?.WriteVerbose($"Request URL {destination.OriginalString} \r\nContent: {message} \r\nResponse content: {responseMessage}");

        return responseMessage;
    }

    public HttpResponseMessage SendRequest(HttpRequestMessage request, string message)
    {
        HttpResponseMessage response;
        var redirectCount = 0;
        var originalUri = request.RequestUri;

        // Auto-redirect is off so the loop below can re-send the POST body to each Location itself
        // and log every hop; Manual makes the handler offer the certificates added to
        // ClientCertificates.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression =
                DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = false,
            ClientCertificateOptions = ClientCertificateOption.Manual
        };

        using (handler)
        {
            foreach (var certificate in certificates)
                if (certificate != null)
                    handler.ClientCertificates.Add(certificate);

            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromSeconds(30);

                do
                {
                    // SendAsync without a completion option buffers the whole response body, so it
                    // can still be read after the client and handler are disposed on return.
                    response = client.SendAsync(request).Result;

                    //Checking if the response is a redirect (any 3xx) with a Location header to follow
                    if (IsRedirectStatusCode(response.StatusCode) && response.Headers.Location != null)
                    {
                        redirectCount++;
                        var redirectUri = response.Headers.Location;

                        // A relative Location is resolved against the URI just requested; for
                        // example, a request to /a/b answered with Location c goes next to /a/c on
                        // the same host.
                        if (!redirectUri.IsAbsoluteUri)
                            redirectUri = new Uri(request.RequestUri, redirectUri);

                        // Logging the redirect details
                        LogRedirectDetails(request, response, redirectUri, message);

                        // The last redirect allowed is returned to the caller, so it stays open.
                        if (redirectCount < handler.MaxAutomaticRedirections)
                            response.Dispose();

                        // Preparing for the next request
                        request = CreateNewRequest(request, message, redirectUri);
                    }
                    else if (!response.IsSuccessStatusCode)
                    {
                        // Failures and 3xx responses without a Location end the loop here and are
                        // returned undisposed.
                        LogFailureDetails(request, response, message);
                        break;
                    }

                } while (IsRedirectStatusCode(response.StatusCode) &&
                    redirectCount < handler.MaxAutomaticRedirections);

                // The loop stops after MaxAutomaticRedirections hops without requesting the last
                // Location, and the final redirect response is returned.
                if (redirectCount >= handler.MaxAutomaticRedirections)
                    Logger?.WriteError($"Too many redirects ({redirectCount}) for request to {originalUri}", null);
            }
        }

        // The result may be a success, a failure, or the last redirect when the limit was reached;
        // the caller owns it.
        return response;
    }

    /// <summary>
    /// Keeps the method, so a POST stays a POST even on a 303, and rebuilds the body from message
    /// with the current Encoding and ContentType.
    /// </summary>
    private HttpRequestMessage CreateNewRequest(HttpRequestMessage request, string message, Uri redirectUri)
    {
        // Need new request for the redirect, can't just set .RequestUri
        var newRequest = new HttpRequestMessage
        {
            RequestUri = redirectUri,
            Content = new StringContent(message, Encoding, ContentType),
            Method = request.Method,
        };
        foreach (var requestHeader in request.Headers)
        {
            newRequest.Headers.TryAddWithoutValidation(requestHeader.Key, requestHeader.Value);
        }

        return newRequest;
    }

    private void LogFailureDetails(HttpRequestMessage request, HttpResponseMessage response, string message)
    {
        var sb = new StringBuilder($"Request failed with error {(int)response.StatusCode}: {response.ReasonPhrase}");
        AddDetails(sb, request, response, message);
        Logger?.WriteError(sb.ToString(), null);
    }

    private void LogRedirectDetails(HttpRequestMessage request, HttpResponseMessage response, Uri redirectUri, string message)
    {
        var sb = new StringBuilder(
            $"Request is redirected to: {redirectUri.ToString()} \r\n" + 
            $"HTTP code {(int)response.StatusCode}: {response.ReasonPhrase}");

        AddDetails(sb, request, response, message);

        Logger?.WriteInformation(sb.ToString());
    }

    /// <summary>
    /// Null is passed as the request content, so the request section takes its body from message
    /// while the response section reads response.Content.
    /// </summary>
    private void AddDetails(
        StringBuilder sb, HttpRequestMessage request,
        HttpResponseMessage response, string message)
    {
        sb.AppendLine();
        sb.AppendLine($"{request.Method}: {request.RequestUri.ToString()}");
        AddDetails(sb, request.Headers, null, "Request");
        AddContentText(sb, "Request", message);
        AddDetails(sb, response.Headers, response.Content, "Response");
    }

    private void AddDetails(StringBuilder sb, System.Net.Http.Headers.HttpHeaders headers,
        HttpContent content, string requestOrResponse)
    {
        sb.AppendLine(requestOrResponse + " headers:");

        foreach (var header in headers)
        {
            string value = string.Join(", ", header.Value);
            sb.AppendLine($"{header.Key}: {value}");
        }
        sb.AppendLine();

        // Response bodies are read synchronously with .Result; an empty body adds no content
        // section but still ends with a blank line.
        if (content != null)
        {
            string contentText = content.ReadAsStringAsync().Result;
            if (!string.IsNullOrEmpty(contentText))
                AddContentText(sb, requestOrResponse, contentText);
            sb.AppendLine();
        }
    }

    private static void AddContentText(StringBuilder sb, string requestOrResponse, string contentText)
    {
        sb.AppendLine(requestOrResponse + " content:");
        sb.AppendLine(contentText);
    }

    /// <summary>
    /// Any 3xx counts as a redirect; SendRequest follows only one with a Location header, and
    /// handles one without as a failure.
    /// </summary>
    private static bool IsRedirectStatusCode(HttpStatusCode statusCode) =>
        (int)statusCode >= 300 && (int)statusCode <= 399;
}
