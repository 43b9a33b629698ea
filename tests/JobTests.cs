// Tests of the launcher's jobs (PLAN.md "The jobs", numbered as there), each through the launcher's own
// code against the store server stand-in, with the launcher started in this process (Fixture.cs).
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AllaTor;
using AllaTor.API;
using AllaTor.AppCertification;
using AllaTor.Forms;
using AllaTor.Install;
using Xunit;

namespace Tests
{
    [Collection("launcher")]
    public class JobTests
    {
        readonly Launcher l;
        public JobTests(Launcher launcher) { l = launcher; }

        static T Run<T>(Func<Task<T>> call) => Task.Run(call).Result;

        // 1: the start reached the API session and the store's top page; with the server down the session is invalid.
        [Fact]
        public void Start_opens_top_page_and_fails_without_server()
        {
            Assert.False(Global.basicAPI.LauncherAPI.IsInvalidBasic);
            Assert.Contains("GET /front/login.html -> 200", Launcher.Out.Since(0));
            Assert.EndsWith("/front/login.html", l.WebView.Source.AbsolutePath);

            l.Server.Stop();
            try
            {
                Assert.True(Task.Run(() => new Basic()).Result.LauncherAPI.IsInvalidBasic);
            }
            finally
            {
                l.Server = l.StartServer();
            }
            Assert.False(Task.Run(() => new Basic()).Result.LauncherAPI.IsInvalidBasic);
        }

        // 6: auth_code signs in with a known code (token and user code set) and not with an unknown one.
        [Theory]
        [InlineData(Launcher.AliceCode, true)]
        [InlineData("no-such-code", false)]
        public void AuthCode_signs_in_only_with_a_known_code(string code, bool ok)
        {
            var output = Launcher.Call(l.Page.AuthCode, "code", code);
            Assert.Contains($"script: auth_code_callback({(ok ? "true" : "false")});", output);
            Assert.Equal(ok, Global.AccessToken != "" && Global.UserCode != "");
        }

        // 6: logout expires the token at the server, forgets the tokens and the user, and shows the top page.
        [Fact]
        public void LogOut_forgets_the_session()
        {
            Launcher.SignIn();
            var token = Global.AccessToken;
            int mark = Launcher.Out.Length;
            var output = Launcher.Call(l.Page.LogOut);
            Assert.Contains($"POST /public/api/accessTokenForceExpired code={token} -> 200", output);
            Assert.Equal("", Global.AccessToken + Global.RefreshToken + Global.UserCode);
            Launcher.WaitFor(mark, "GET /front/login.html -> 200");
        }
    }
}
