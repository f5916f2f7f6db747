/*
 * Keeps the login state (token, email, plan) in the AppConfig returned by the delegate and offers
 * it to the UI as properties and a Changed event. Every change goes through Set, which writes all
 * three fields, saves, then raises Changed. RequirePro gates Pro features through UpgradeForm and
 * ShowLogin. Logout and Refresh call ServerApi asynchronously. Refresh compares the token before
 * and after its await, so a login or logout made meanwhile is not overwritten. Expired clears the
 * state when the server answers 401.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Cappy
{
    // ログイン状態の出し入れ。保存場所は config 側にあるのでここは持たない。
    internal class Account
    {
        /// <summary>
        /// Called on every access rather than holding one AppConfig, so this class caches no login
        /// state.
        /// </summary>
        private readonly Func<AppConfig> config;

        // ログイン状態・プラン・モードが変わったときに知らせる。
        public event Action Changed;

        // ログイン結果の本文（表示用）。期限切れで黙って抜けたときは差し替わる。
        public string Detail { get; private set; }

        public Account(Func<AppConfig> config)
        {
            this.config = config;
        }

        public bool LoggedIn
        {
            // Login depends only on a non-empty token; email and plan are not checked.
            get { return !String.IsNullOrEmpty(config().GetToken()); }
        }

        public string Email
        {
            get { return config().accountEmail; }
        }

        // Pro 相当（team も Pro 機能に使える）。
        public bool IsPro
        {
            get
            {
                string plan = config().accountPlan;
                // A token is required as well, so a plan value alone never counts as Pro.
                return LoggedIn && (plan == "pro" || plan == "team");
            }
        }

        // ログイン中かつプランがまだ分からない状態。UI はこの間「確認中」と
        // 出して即アップグレードを促さない。
        public bool PlanKnown
        {
            // Logged out counts as known, so false only means a token with an empty plan, for
            // example right after a login that returned no plan.
            get { return !LoggedIn || !String.IsNullOrEmpty(config().accountPlan); }
        }

        public string Url(string path)
        {
            return config().server.TrimEnd('/') + path;
        }

        // ブラウザで開く。開けない環境（ブラウザなし）でも操作は止めない。
        public void OpenUrl(string path)
        {
            try { Process.Start(Url(path)); }
            catch (Exception) {}
        }

        // 保存する。取れた状態で成功を表示して（上の LoginForm）、直後に token が
        // 消えている、をなくすため、ここで確実に記録する。
        private void Set(string token, string email, string plan, string detail)
        {
            AppConfig c = config();
            c.SetToken(token);
            // Null email and plan become empty strings; detail is stored as given, so it may be
            // null.
            c.accountEmail = email ?? "";
            c.accountPlan = plan ?? "";
            Detail = detail;
            // Saved before Changed fires, so handlers see the values that were written.
            Save(c);
            Raise();
        }

        // 書けない環境では保存できないが、その場の動作は続ける。
        private static void Save(AppConfig c)
        {
            // Only IO and access errors are swallowed; any other exception from Save reaches the
            // caller.
            try { c.Save(); }
            catch (System.IO.IOException) {}
            catch (UnauthorizedAccessException) {}
        }

        // Pro 機能を使おうとしたとき。戻り値はそのまま進めてよいか
        // （＝Pro だった）。
        public bool RequirePro(IWin32Window owner, string feature)
        {
            if (IsPro) return true;
            // Retry comes from the Login button (shown only when logged out), Yes from Upgrade;
            // anything else, including closing the window, stops here.
            using (UpgradeForm form = new UpgradeForm(feature, LoggedIn))
            {
                DialogResult result = form.ShowDialog(owner);
                if (result == DialogResult.Retry)
                {
                    // Plain login with no server-mode prompt; on success it falls through to the
                    // Pro check below.
                    if (!ShowLogin(owner, false, false)) return false;
                }
                else if (result == DialogResult.Yes)
                {
                    // Upgrade while logged out opens signup first; an existing login goes straight
                    // on.
                    if (!LoggedIn && !ShowLogin(owner, true, false)) return false;
                }
                else
                {
                    return false;
                }
            }
            // ログインで Pro が分かっていれば、その場で使わせる（ブラウザには飛ばさない）。
            if (IsPro) return true;
            // Still not Pro, so the user is sent to upgrade on the web and the feature does not
            // run now.
            OpenUrl("/dashboard");
            return false;
        }

        // ログイン/登録する。成功したら true。
        public bool ShowLogin(IWin32Window owner, bool signup, bool offerServerMode = true)
        {
            AppConfig c = config();
            using (LoginForm form = new LoginForm(c.server, c.accountEmail, signup))
            {
                // Cancelling leaves the stored state untouched.
                if (form.ShowDialog(owner) != DialogResult.OK) return false;
                Set(form.Token, form.Email, form.Plan, form.Detail);
                // The server-mode offer needs the prompt enabled, a Pro account and a mode not
                // already "server"; RequirePro turns it off.
                if (offerServerMode && IsPro && c.mode != "server" &&
                    MessageBox.Show(owner,
                        "ログインしました。\n\n撮影した画像をアップロードして、URL で共有する設定に切り替えますか？\n（あとから設定で変更できます）",
                        "Cappy", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    c.mode = "server";
                    Save(c);
                    // A second save and Changed event so listeners pick up the mode switch.
                    Raise();
                }
                return true;
            }
        }

        // 手元の状態は先に消す。サーバー側の無効化に失敗しても気にしない。
        public async void Logout()
        {
            // Token and server are read before Set clears the token, because the logout call still
            // needs the old one.
            string token = config().GetToken();
            string server = config().server;
            // Email is kept so the next LoginForm can prefill it.
            Set("", Email, "", null);
            try { await ServerApi.Json(server, "POST", "/api/logout", token, null); }
            catch (ApiException) {}
        }

        // サーバーが 401 を返したら、黙って未ログインにする。
        public void Expired()
        {
            // Guarded so repeated 401s do not save and raise Changed again.
            if (LoggedIn) Set("", Email, "", null);
        }

        public async void Refresh()
        {
            string token = config().GetToken();
            if (String.IsNullOrEmpty(token)) return;
            Dictionary<string, object> me = null;
            string text;
            try
            {
                me = await ServerApi.Json(config().server, "GET", "/api/me", token, null);
                text = ServerApi.DescribeAccount(me);
            }
            catch (ApiException ex)
            {
                // Token changed during the request, so this result belongs to another session.
                if (token != config().GetToken()) return; // 途中でログアウト/登録した
                // 通信エラーでは未ログインに戻さない。401 のときだけ抜ける。
                if (ex.Status == 401) { Expired(); return; }
                text = "サーバーに接続できません";
            }
            if (token != config().GetToken()) return; // 待っている間にログアウト/登録した
            // Replaced on success and on network failure alike, so the UI shows the latest
            // outcome.
            Detail = text;
            // Web でアップグレードした場合などに備えて、プランを取り直す。
            if (me != null)
            {
                string plan = ServerApi.Str(me, "plan");
                // A missing plan keeps the stored one; the config is saved only when the plan
                // actually changes.
                if (plan != null && plan != config().accountPlan)
                {
                    config().accountPlan = plan;
                    Save(config());
                }
            }
            Raise();
        }

        private void Raise()
        {
            // Null when nothing has subscribed.
            if (Changed != null) Changed();
        }
    }
}
