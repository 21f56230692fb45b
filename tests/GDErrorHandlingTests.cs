/*
 * Checks the result codes that GDErrorHandling returns for exceptions in its upload mode
 * (ErrorHandringforUpload) and its sign-in mode (ErrorHandringforAuth), each logged through one
 * shared LOG. Service errors are built as GoogleApiException with a chosen status. Web errors come
 * from a real HTTP exchange with a local HttpListener, so the WebException carries a genuine
 * response. The assembly attribute makes xUnit run every test in this assembly one at a time.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Google;
using Google.Apis.Auth.OAuth2.Responses;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GDUploadExec.Tests
{
    public class GDErrorHandlingTests
    {
        private readonly LOG log = new LOG("GDUploadExec.Tests.log", "GDUploadExec.Tests", 0);
        private readonly GDErrorHandling handling = new GDErrorHandling();

        private int Upload(Exception e)
        {
            return handling.ErrorHandringforUpload(e, log);
        }

        private int Auth(Exception e)
        {
            return handling.ErrorHandringforAuth(e, log);
        }

        private static GoogleApiException Api(int status)
        {
            return new GoogleApiException("drive", "failed") { HttpStatusCode = (HttpStatusCode)status };
        }

        // A real ProtocolError WebException, from a request to a listener that answers status.
        private static WebException Protocol(HttpStatusCode status)
        {
            // Port 0 lets the operating system pick a free port; the TcpListener is stopped at
            // once so HttpListener can take that port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // The handler answers the first request with the given status and closes the
                // response; GetResponse then throws a WebException of status ProtocolError, since
                // the statuses passed in are not successes.
                var answer = listener.GetContextAsync().ContinueWith(t =>
                {
                    t.Result.Response.StatusCode = (int)status;
                    t.Result.Response.Close();
                });
                var e = Assert.Throws<WebException>(() => WebRequest.Create(url).GetResponse());
                // Waiting lets the handler finish before the using block disposes the listener.
                answer.Wait();
                return e;
            }
        }

        [Fact]
        public void ServiceErrorsGiveTheirCodes()
        {
            Assert.Equal(0x02000191, Upload(new TokenResponseException(new TokenErrorResponse { Error = "invalid_grant" })));
            // A GoogleApiException whose HttpStatusCode is 0 still maps to a code of its own.
            Assert.Equal(0x02000000, Upload(Api(0)));
            Assert.Equal(0x02000193, Upload(Api(403)));
            Assert.Equal(0x02020190, Upload(Api(400)));
            Assert.Equal(0x020301F7, Upload(Api(503)));
            Assert.Equal(0x02100198, Upload(Api(408)));
            Assert.Equal(0x021001F6, Upload(Api(502)));
            Assert.Equal(0x02000194, Upload(Api(404)));
        }

        [Fact]
        public void WebErrorsDependOnStatusAndMode()
        {
            var cancelled = new WebException("aborted", new IOException("closed"), WebExceptionStatus.RequestCanceled, null);
            Assert.Equal(0x021000FF, Upload(cancelled));
            // The same 403 and 400 responses give different codes in sign-in mode than in upload
            // mode, and the upload-mode 403 code matches the GoogleApiException 403 code above.
            Assert.Equal(0x00020000, Auth(Protocol(HttpStatusCode.Forbidden)));
            Assert.Equal(0x02000193, Upload(Protocol(HttpStatusCode.Forbidden)));
            Assert.Equal(0x02000190, Auth(Protocol(HttpStatusCode.BadRequest)));
            Assert.Equal(0x02020190, Upload(Protocol(HttpStatusCode.BadRequest)));
        }

        [Fact]
        public void OtherErrorsAreJudgedByTheInnermostException()
        {
            Assert.Equal(0x010000FF, Auth(new ConfigurationErrorsException("bad config")));
            Assert.Equal(0x010000FF, Upload(new ConfigurationErrorsException("bad config")));
            // The outer Exception is generic; only the inner OutOfMemoryException or
            // SocketException decides the code.
            Assert.Equal(0x01010000, Upload(new Exception("outer", new OutOfMemoryException())));
            Assert.Equal(0x02010000, Upload(new Exception("outer", new SocketException(10061))));
            Assert.Equal(0x01060000, Upload(new FileLoadException("no load", "Some.dll")));
            // An exception type with no case of its own gets the same code as the configuration
            // error.
            Assert.Equal(0x010000FF, Upload(new InvalidOperationException("other")));
        }
    }
}
