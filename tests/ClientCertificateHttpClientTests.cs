/*
 * Runs a loopback HTTP server and checks that the certificate client follows a redirect by posting
 * the same body and headers again. It also checks that on a server error the client still returns
 * the answer body and logs the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Sustainsys.Saml2;
using Sustainsys.Saml2.Internal;
using Xunit;

public class ClientCertificateHttpClientTests
{
    /// <summary>
    /// Keeps information and error messages in lists for assertions and drops verbose ones.
    /// </summary>
    private class RecordingLogger : ILoggerAdapter
    {
        public readonly List<string> Information = new List<string>();
        public readonly List<string> Errors = new List<string>();

        public void WriteInformation(string message) => Information.Add(message);

        public void WriteError(string message, Exception ex) => Errors.Add(message);

        public void WriteVerbose(string message)
        {
        }
    }

    [Fact]
    public void UploadString_RepostsToRedirectLocation_AndReturnsFailedAnswer()
    {
        // Binding to port 0 lets the system pick a free port, and stopping it frees that port for
        // the HttpListener.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var received = new List<string>();
        Task.Run(() =>
        {
            // Serves exactly the three requests the test sends: /start, the redirected /end, then
            // /fail.
            for (int i = 0; i < 3; i++)
            {
                var context = listener.GetContext();
                var path = context.Request.Url.AbsolutePath;
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                received.Add($"{context.Request.HttpMethod} {path} {context.Request.Headers["X-Test"]} {body}");
                if (path == "/start")
                {
                    // The target is relative, and the log assertion below expects it resolved to
                    // the prefix plus end.
                    context.Response.StatusCode = 302;
                    context.Response.AddHeader("Location", "/end");
                }
                else if (path == "/fail")
                {
                    context.Response.StatusCode = 500;
                }
                var answer = Encoding.UTF8.GetBytes("answer " + path);
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        });
        var logger = new RecordingLogger();
        // The client is built with no certificates, and the server speaks plain HTTP.
        using var client = new ClientCertificateHttpClient(null) { Logger = logger };
        client.Headers.Add("X-Test", "kept");

        // One call yields the final answer. The header and body reach both hops, and a single
        // information line records the redirect.
        Assert.Equal("answer /end", client.UploadString(new Uri(prefix + "start"), "<m/>"));
        Assert.Equal(new[] { "POST /start kept <m/>", "POST /end kept <m/>" }, received);
        Assert.Contains("redirected to: " + prefix + "end", Assert.Single(logger.Information));
        Assert.Empty(logger.Errors);

        // A 500 status does not throw: the body is returned and exactly one error is logged.
        Assert.Equal("answer /fail", client.UploadString(new Uri(prefix + "fail"), "<m/>"));
        Assert.StartsWith("Request failed with error 500", Assert.Single(logger.Errors));
    }
}
