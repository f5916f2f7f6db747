/*
 * Tests the account side of the app against the server from TestEnv.StartServer. They cover
 * sign-up and login through LoginForm, a logout the server also honours, a plan change picked up
 * by Refresh, Refresh clearing the session only on a 401, how ServerApi.Json maps server, network
 * and non-JSON failures onto ApiException, and a Pro capture that uploads and keeps the image when
 * the server is gone. The form helpers reach LoginForm's private fields by name through
 * reflection, so renaming those fields breaks these tests rather than the app.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Cappy.Tests {
    public class AccountTests {
        /// <summary>
        /// GetField returns null for an unknown name, so a misspelled or renamed field fails here
        /// with a NullReferenceException, not an assertion.
        /// </summary>
        static T Field<T>(object o, string name) {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // Fills the form as a user would and presses its OK button; returns the error line, or null once it closed.
        static string Submit(LoginForm form, string email, string password) {
            var ok = Field<Button>(form, "okButton");
            TestEnv.Ui(() => {
                Field<TextBox>(form, "emailBox").Text = email;
                Field<TextBox>(form, "passwordBox").Text = password;
                ok.PerformClick();
            });
            // The wait ends when the form closed, accepted, or has an enabled OK button again; an
            // OK button that never went disabled ends it at once, so the error label is read right
            // after the click.
            Assert.True(TestEnv.WaitUntil(() => form.IsDisposed || form.DialogResult == DialogResult.OK || ok.Enabled));
            // Null means accepted; otherwise the text of errorLabel is the result, which may be
            // the form's own check or the server's message.
            return TestEnv.Ui(() => form.DialogResult == DialogResult.OK ? null : Field<Label>(form, "errorLabel").Text);
        }

        /// <summary>
        /// Only ApiException is turned into its Status; any other exception still fails the test.
        /// </summary>
        static async Task<int> Status(Func<Task> call) {
            try { await call(); return 200; } catch (ApiException ex) { return ex.Status; }
        }

        [Fact]
        public async Task SignupLoginRefreshAndLogout() {
            using (var server = TestEnv.StartServer()) {
                TestEnv.FreshConfig(c => c.server = server.Url);
                App app = TestEnv.Ui(() => new App("tray"));
                Account account = app.Account;
                bool result = false;
                // ShowLogin is started through UiAsync, so this thread can fill in the form while
                // it is open; result is only set once ShowLogin returns. With true here, the first
                // valid submit of an address the fresh server has never seen succeeds, so the
                // account is created by this call.
                Task shown = TestEnv.UiAsync(() => result = account.ShowLogin(null, true));
                LoginForm form = TestEnv.WaitForForm<LoginForm>();
                // The server has no message with this text, so an empty password is stopped before
                // any request is made.
                Assert.Equal("メールアドレスとパスワードを入力してください", Submit(form, "user@example.com", ""));
                Assert.Equal("パスワードは8文字以上にしてください", Submit(form, "user@example.com", "short"));
                Assert.Null(Submit(form, "user@example.com", "password1"));
                await shown;
                Assert.True(result && account.LoggedIn);
                Assert.Equal("Freeプラン（ローカル保存のみ）", account.Detail);
                // The token is read before Logout so the server can be asked about it afterwards.
                string token = AppConfig.Load().GetToken();
                Assert.Equal("user@example.com", AppConfig.Load().accountEmail);

                TestEnv.Ui(() => account.Logout());
                Assert.False(account.LoggedIn);
                // The server forgets the token too.
                int status = 0;
                // Polls about five seconds (50 tries, 100 ms apart) for the old token to get a 401
                // from /api/me; the assignment sits in the loop condition, so status holds the
                // last answer when the loop stops.
                for (int i = 0; i < 50 && (status = await Status(() => ServerApi.Json(server.Url, "GET", "/api/me", token, null))) != 401; i++) await Task.Delay(100);
                Assert.Equal(401, status);

                // With false the same address is sent with a wrong password and gets the server's
                // invalid_credentials text, so this call logs in to the existing account.
                shown = TestEnv.UiAsync(() => result = account.ShowLogin(null, false));
                form = TestEnv.WaitForForm<LoginForm>();
                // The address stored in config at sign-up is still shown after logout.
                Assert.Equal("user@example.com", TestEnv.Ui(() => Field<TextBox>(form, "emailBox").Text));
                Assert.Equal("メールアドレスまたはパスワードが違います", Submit(form, "user@example.com", "password2"));
                Assert.Null(Submit(form, "user@example.com", "password1"));
                await shown;
                Assert.True(result && account.LoggedIn && !account.IsPro);

                // Upgraded elsewhere: the next refresh picks the plan up and keeps it.
                server.SetPlan("user@example.com", "pro");
                // SetPlan only changed the server's record; the app sees the plan after this
                // Refresh and writes it to accountPlan.
                TestEnv.Ui(() => account.Refresh());
                Assert.True(TestEnv.WaitUntil(() => account.IsPro));
                Assert.Equal("pro", AppConfig.Load().accountPlan);
                Assert.Equal("Proプラン · クラウド 0 枚（無制限）", account.Detail);
                TestEnv.Close(app);
            }
        }

        [Fact]
        public void RefreshSignsOutOnlyOn401() {
            using (var server = TestEnv.StartServer()) {
                // The server field points at a port with nothing listening, while a real server
                // runs separately, so the first Refresh meets a network failure and the second a
                // 401 for the unknown token "stale".
                var config = new AppConfig { server = "http://127.0.0.1:" + TestEnv.FreePort(), accountEmail = "a@example.com", accountPlan = "pro" };
                config.SetToken("stale");
                var account = new Account(() => config);
                TestEnv.Ui(() => account.Refresh());
                // A network failure only changes Detail; IsPro still comes from the stored
                // accountPlan.
                Assert.True(TestEnv.WaitUntil(() => account.Detail == "サーバーに接続できません"));
                Assert.True(account.IsPro);
                config.server = server.Url;
                TestEnv.Ui(() => account.Refresh());
                // Once the server rejects the token the session is dropped: the plan is cleared to
                // an empty string but the email is kept for the next login.
                Assert.True(TestEnv.WaitUntil(() => !account.LoggedIn));
                Assert.Equal("", config.accountPlan);
                Assert.Equal("a@example.com", config.accountEmail);
            }
        }

        [Fact]
        public async Task ServerApiMapsErrors() {
            using (var server = TestEnv.StartServer()) {
                var ex = await Assert.ThrowsAsync<ApiException>(() => ServerApi.Json(server.Url, "GET", "/api/me", "bad", null));
                Assert.Equal(401, ex.Status);
                Assert.Equal("unauthorized", ex.Code);
                Assert.Equal("ログインの有効期限が切れました。もう一度ログインしてください", ex.Message);
            }
            // Nothing answers on this port, so ServerApi reports status 0 with code network
            // instead of an HTTP status.
            var down = await Assert.ThrowsAsync<ApiException>(() => ServerApi.Json("http://127.0.0.1:" + TestEnv.FreePort(), "GET", "/api/me", "x", null));
            Assert.Equal(0, down.Status);
            Assert.Equal("network", down.Code);

            // A proxy that answers 200 with a page of its own: a failure the callers catch, not a crash.
            string proxyUrl = "http://127.0.0.1:" + TestEnv.FreePort();
            var proxy = new HttpListener();
            proxy.Prefixes.Add(proxyUrl + "/");
            proxy.Start();
            try {
                // Only one BeginGetContext is issued, so this listener answers a single request;
                // no StatusCode is set, so HttpListenerResponse sends its default 200 with an HTML
                // body.
                proxy.BeginGetContext(r => {
                    var response = proxy.EndGetContext(r).Response;
                    byte[] page = Encoding.UTF8.GetBytes("<html>sign in to the network</html>");
                    response.OutputStream.Write(page, 0, page.Length);
                    response.Close();
                }, null);
                var odd = await Assert.ThrowsAsync<ApiException>(() => ServerApi.Json(proxyUrl, "GET", "/api/me", "x", null));
                // A 200 whose body is not the expected JSON still becomes an ApiException and
                // keeps status 200.
                Assert.Equal(200, odd.Status);
            } finally { proxy.Close(); }
        }

        [Fact]
        public async Task ProCaptureUploadsAndFailureKeepsImage() {
            using (var server = TestEnv.StartServer()) {
                // The account is made through the API and raised to pro in-process; the config
                // then carries its token, email and plan, so the App starts signed in as Pro in
                // server mode.
                var session = await ServerApi.Json(server.Url, "POST", "/api/signup", null, new { email = "pro@example.com", password = "password1" });
                server.SetPlan("pro@example.com", "pro");
                var config = TestEnv.FreshConfig(c => {
                    c.server = server.Url;
                    c.mode = "server";
                    c.SetToken(ServerApi.Str(session, "token"));
                    c.accountEmail = "pro@example.com";
                    c.accountPlan = "pro";
                });
                App app = TestEnv.Ui(() => new App("tray"));
                // Output is private, so it is called through reflection with a bitmap and the
                // local path it may save to.
                MethodInfo output = typeof(App).GetMethod("Output", BindingFlags.NonPublic | BindingFlags.Instance);
                string first = Path.Combine(config.SaveDirectory, "first.png"), second = Path.Combine(config.SaveDirectory, "second.png");

                TestEnv.Ui(() => output.Invoke(app, new object[] { new Bitmap(7, 5), first }));
                string url = null;
                // The clipboard gets a link under /i/; downloading it and decoding the PNG checks
                // that the 7×5 image made the round trip through the server.
                Assert.True(TestEnv.WaitUntil(() => (url = Clipboard.GetText()).StartsWith(server.Url + "/i/")));
                using (var web = new WebClient())
                using (var shot = new Bitmap(new MemoryStream(web.DownloadData(url))))
                    Assert.Equal(new Size(7, 5), shot.Size);
                // With this config a successful upload leaves no file at the local path.
                Assert.False(File.Exists(first));

                // Stop closes the listener, so the next upload fails at the connection.
                server.Stop();
                TestEnv.Ui(() => output.Invoke(app, new object[] { new Bitmap(3, 4), second }));
                // After the failed upload the capture is written to its local path and put on the
                // clipboard as an image, at its 3×4 size.
                Assert.True(TestEnv.WaitUntil(() => File.Exists(second)));
                using (var kept = App.LoadBitmap(second)) Assert.Equal(new Size(3, 4), kept.Size);
                Assert.Equal(new Size(3, 4), TestEnv.ClipboardImage().Size);
                TestEnv.Close(app);
            }
        }
    }
}
