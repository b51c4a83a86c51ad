using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

namespace Telvador.Tests
{
    public class LoginTests
    {
        private static HttpResponseParam request(int status, string body)
        {
            int port = Loopback.FreePort();
            using (Loopback.Serve(port, status, body))
            {
                return get("http://127.0.0.1:" + port + "/api/v1.0/token");
            }
        }

        /// <summary>
        /// An asynchronous request answered through HttpWorker.GetResponseParam, as its callers do.
        /// </summary>
        private static HttpResponseParam get(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.KeepAlive = false;
            IAsyncResult result = request.BeginGetResponse(null, request);
            Assert.True(result.AsyncWaitHandle.WaitOne(Loopback.Wait));
            return HttpWorker.GetResponseParam(result);
        }

        [Fact]
        public void LoginReplyIsReadAndKeptAsTheUser()
        {
            HttpResponseParam param = request(200, "{\"status\": \"success\", \"message\": \"\", \"data\": {\"role\": \"Teacher\", "
                + "\"token\": {\"id\": \"t-1\", \"issued_at\": \"2026-12-13T10:00:00\", \"expires\": \"2026-12-13T12:00:00\"}}}");
            Assert.Equal(HttpStatusCode.OK, param.StatusCode);
            Assert.Equal("success", param.Status);

            HttpWorker worker = HttpWorker.GetWorker();
            DateTime before = DateTime.Now;
            worker.SetLogin(param.Data, "teacher", "teacher123");
            Assert.Equal("teacher", worker.User.Username);
            Assert.Equal("teacher123", worker.User.Password);
            Assert.Equal("teacher", worker.User.Role);
            Assert.Equal("undefined", worker.User.FullName);

            // The token lives as long as the server gave it, counted from now on this machine.
            DateTime expires = (DateTime)typeof(HttpWorker).GetField("_tokenExpired", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
            Assert.InRange(expires, before.AddHours(2), DateTime.Now.AddHours(2));

            worker.Logout();
            Assert.Null(worker.User.Username);
            Assert.Null(worker.User.Role);
        }

        [Fact]
        public void ResponseParamOfRefusalsAndBrokenReplies()
        {
            // A 401 keeps its code, message and string data: the server check and the login page
            // both rest on them.
            HttpResponseParam refused = request(401, "{\"status\": \"fail\", \"data\": \"Invalid user\", \"message\": \"unauthorized\"}");
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal("fail", refused.Status);
            Assert.Equal("Invalid user", refused.DataString);
            Assert.Null(refused.Data);
            Assert.Equal("unauthorized", refused.Message);

            HttpResponseParam notJson = request(200, "<html>bad gateway</html>");
            Assert.Equal(HttpStatusCode.OK, notJson.StatusCode);
            Assert.Equal("", notJson.Status);
            Assert.Null(notJson.Data);

            HttpResponseParam unreachable = get("http://127.0.0.1:" + Loopback.FreePort() + "/api/v1.0/token");
            Assert.Equal("", unreachable.Status);
            Assert.Equal((HttpStatusCode)0, unreachable.StatusCode);
        }

        [Fact]
        public void KeptPasswordIsReadBackFromTheAccountFile()
        {
            DESUtils.EncryptFile("p@ss word_中文");
            Assert.Equal("p@ss word_中文", DESUtils.DecryptFile());

            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account.db"));
            Assert.Null(DESUtils.DecryptFile());
        }
    }
}
