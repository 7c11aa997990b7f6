/*
 * Drives the window through account flows: each test starts an App, types into and clicks named
 * controls, then waits on or asserts control text and visibility, values read back with Stored,
 * and the console text. The username picks the branch a test expects. For example, bobby@corp
 * leads to secondcodeInput, carol@corp to secretkeyInput, david@corp to newpwPanel, erina@corp to
 * settotpPanel and frank@corp to setu2fPanel. The order of steps inside a test matters. A sign-in
 * on one App changes what a later App, or a later sign-in on the same App, is expected to see.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace IxneVio.Tests
{
    /// <summary>
    /// Start, sign-in, factor setup, reset, sign-up, auto start, sign-out and the tray, in the
    /// window against the API stand-in.
    /// </summary>
    public class AccountTests : TestBase
    {
        [Fact]
        public void StartShowsSignInTrayAndUpdateLink()
        {
            App app = Start();
            Assert.True(app.Shown("loginPanel"));
            Assert.False(app.Shown("connectPanel"));
            Assert.Equal("Sign In", app.Text("signinBtn"));
            // The tray icon's context menu must have Exit as its first item.
            Assert.Equal("Exit", Ui.Run(() => app.Get<NotifyIcon>("notifyIcon").ContextMenu.MenuItems[0].Text));
            // The update text is waited for rather than read right after Start, so the label may
            // be filled in some time after the window shows.
            app.WaitText("versionLabel", "Update To v2.110, Current v2.105");

            Label version = app.Get<Label>("versionLabel");
            // The label click is raised through Ui.Post, and Application.OpenForms is then polled
            // for the UpdateForm. The dialog is closed at the end so it does not stay open once
            // the test is over.
            Ui.Post(() => Ui.Raise(version, "OnClick", EventArgs.Empty));
            Ui.Until(() => Application.OpenForms.OfType<UpdateForm>().Any(), "the update dialog");
            Ui.Run(() => Application.OpenForms.OfType<UpdateForm>().First().Close());
        }

        [Fact]
        public void SignInWithSmsCodeStoresUserAndSecret()
        {
            App app = Start();
            SignIn(app, "alice@corp", "Passw0rd!");
            // alice@corp stops at the SMS factor. The code field appears, and the authenticator is
            // already stored as sms before any code is sent.
            Assert.Equal("SMS verification code required", app.Text("infoLabel"));
            Assert.True(app.Shown("codeInput"));
            Assert.Equal("sms", Stored("authenticator"));
            Assert.Equal("Send Code", app.Text("sendcodeBtn"));

            app.Click("sendcodeBtn");
            // After Send Code the button must count down, showing 59s, and stay disabled until the
            // count ends.
            app.WaitText("sendcodeBtn", "59s");
            Assert.False(Ui.Run(() => app.Get<Button>("sendcodeBtn").Enabled));
            app.Type("codeInput", Sms());
            app.Click("signinBtn");
            app.WaitShown("connectPanel");

            // The connect panel masks the username. For example, alice@corp becomes ali****orp,
            // while the shorter ivy@hq below becomes ivy**** with no ending kept.
            Assert.Equal("ali****orp", app.Text("connectUserLabel"));
            Assert.Equal("alice@corp", Stored("username"));
            // The stored secret must match the one Common holds for this run and must not be
            // empty. The silent sign-in test below starts a new App that relies on it.
            Assert.Equal(Common.secret(), Stored("secret"));
            Assert.NotEqual("", Stored("secret"));

            // Signing out and back in as another user on the same App checks that the mask is
            // built from the new name, not the old one.
            app.Click("signoutBtn");
            SignIn(app, "ivy@hq", "Passw0rd!");
            app.WaitShown("connectPanel");
            Assert.Equal("ivy****", app.Text("connectUserLabel"));
        }

        [Fact]
        public void SecondFactorFollowsServerAndRegistry()
        {
            App app = Start();
            SignIn(app, "bobby@corp", "Passw0rd!");
            Assert.True(app.Shown("secondcodeInput"));
            Assert.False(app.Shown("codeInput"));
            // Signing in as carol on the same App must also hide the second-code field left from
            // bobby's attempt.
            SignIn(app, "carol@corp", "Passw0rd!");
            Assert.True(app.Shown("secretkeyInput"));
            Assert.False(app.Shown("secondcodeInput"));

            // A second App must show the key field on its own, before any sign-in, from the factor
            // stored by the first App. The field is polled because it may only appear after start.
            App next = Start();
            Ui.Until(() => next.Get<Control>("secretkeyInput").Visible, "the stored factor");
            next.Type("userInput", "carol@corp");
            next.Type("passwordInput", "Passw0rd!");
            // The same key is used first by next, which connects, and then by app, where it must
            // be refused with Wrong Yubico key.
            String key = Key("ccccccbcgujh");
            next.Type("secretkeyInput", key);
            next.Click("signinBtn");
            next.WaitShown("connectPanel");

            SignIn(app, "carol@corp", "Passw0rd!");
            app.Type("secretkeyInput", key);
            app.Click("signinBtn");
            app.WaitText("infoLabel", "Wrong Yubico key");
        }

        [Fact]
        public void StoredSecretSignsInSilentlyAndAgainWhenNetworkReturns()
        {
            App first = Start();
            SignIn(first, "grace@corp", "Passw0rd!");
            first.WaitShown("connectPanel");
            // The first App is disposed and NewRun is called before the second Start. The second
            // App must then reach the connect panel without SignIn, using only what the first one
            // stored.
            first.Dispose();
            NewRun();

            App app = Start();
            app.WaitShown("connectPanel");
            Assert.Equal("gra****orp", app.Text("connectUserLabel"));

            // Turning hasNetwork off must show Network Unavailable. The panel is then hidden by
            // hand, so the WaitShown below only passes if turning the network back on signs in
            // again and shows the panel anew.
            app.Set("hasNetwork", false);
            app.WaitText("infoLabel", "Network Unavailable");
            Ui.Run(() => app.Get<Control>("connectPanel").Visible = false);
            app.Set("hasNetwork", true);
            app.WaitShown("connectPanel");
        }

        [Fact]
        public void SetupPanelsBindAndReturnToSignIn()
        {
            App app = Start();
            SignIn(app, "david@corp", "Passw0rd!");
            app.WaitShown("newpwPanel");
            // The new-password panel is expected to carry the username over. After the change, the
            // new password must sign in.
            Assert.Equal("david@corp", app.Text("newpwUserInput"));
            app.Type("newpwInput", "N3w-secret");
            app.Click("setnewpwBtn");
            app.WaitShown("loginPanel");
            SignIn(app, "david@corp", "N3w-secret");
            app.WaitShown("connectPanel");
            app.Click("signoutBtn");

            SignIn(app, "erina@corp", "Passw0rd!");
            app.WaitShown("settotpPanel");
            // The QR image is polled for because it may appear later. The code typed is computed
            // by Totp from the secret read out of the console text by the regex group.
            Ui.Until(() => app.Get<PictureBox>("settotp_qrcodeBox").Image != null, "the QR image");
            app.Type("settotpCodeInput", Totp(FromConsole(@"new TOTP secret of erina@corp: (\w+)")));
            app.Click("settotpBtn");
            app.WaitShown("loginPanel");
            // Once TOTP is set, the login panel must ask for the second code rather than offer the
            // setup again.
            Assert.True(app.Shown("secondcodeInput"));

            SignIn(app, "frank@corp", "Passw0rd!");
            app.WaitShown("setu2fPanel");
            app.Type("setu2fInput", Key("vvccccfrnkkk"));
            app.Click("setu2fBtn");
            app.WaitShown("loginPanel");
            // After binding, the key is typed into the key field before SignIn supplies the
            // username and password.
            app.Type("secretkeyInput", Key("vvccccfrnkkk"));
            SignIn(app, "frank@corp", "Passw0rd!");
            app.WaitShown("connectPanel");
        }

        [Fact]
        public void ForgotPasswordResetsIt()
        {
            App app = Start();
            app.Type("userInput", "grace@corp");
            // The reset button carries the username already typed over to the reset panel.
            app.Click("resetpwBtn");
            app.WaitShown("resetPanel");
            Assert.Equal("grace@corp", app.Text("reset_userInput"));
            app.Click("reset_sendcodeBtn");
            app.WaitText("reset_sendcodeBtn", "59s");
            app.Type("reset_codeInput", Sms());
            app.Click("resetBtn");
            app.WaitShown("newpwPanel");
            app.Type("newpwInput", "Reset-42");
            app.Click("setnewpwBtn");
            app.WaitShown("loginPanel");
            // After the reset the old password must fail with the message shown, and the new one
            // must succeed.
            SignIn(app, "grace@corp", "Passw0rd!");
            Assert.Equal("Wrong username or password", app.Text("infoLabel"));
            SignIn(app, "grace@corp", "Reset-42");
            app.WaitShown("connectPanel");
        }

        [Fact]
        public void SignUpCreatesAccountWithServerName()
        {
            App app = Start();
            app.Click("signupBtn");
            app.WaitShown("signupPanel");
            app.Type("signup_groupInput", "corp");
            app.Type("signup_phoneInput", "13900000009");
            app.Click("signup_sendcodeBtn");
            app.WaitText("signup_sendcodeBtn", "59s");
            app.Type("signup_codeInput", Sms());
            app.Click("signup_nextBtn");
            app.WaitShown("signupPanel2");
            // The username on the second panel is expected to be phone@group, so 13900000009 and
            // corp give 13900000009@corp.
            app.WaitText("signup_userInput", "13900000009@corp");
            app.Type("signup_nameInput", "Heidi");
            app.Type("signup_commentInput", "new");
            // The first click comes before any password is typed. It must be refused with Not
            // allowed and leave both buttons enabled for another try.
            app.Click("signup_Btn");
            app.WaitText("infoLabel", "Not allowed");
            Assert.True(Ui.Run(() => app.Get<Button>("signup_Btn").Enabled && app.Get<Button>("signup_nextBtn").Enabled));
            app.Type("signup_passwordInput", "Signup-1");
            app.Click("signup_Btn");
            app.WaitShown("loginPanel");
            // On success the login panel is filled with the new username. After sign-in, the user
            // info shows the name and comment joined by a comma and a space.
            Assert.Equal("13900000009@corp", app.Text("userInput"));
            SignIn(app, "13900000009@corp", "Signup-1");
            app.WaitShown("connectPanel");
            Assert.Equal("Heidi, new", app.Text("userinfoLabel"));
        }

        [Fact]
        public void WrongSignUpCodeStaysOnFirstPanel()
        {
            App app = Start();
            app.Click("signupBtn");
            app.Type("signup_groupInput", "corp");
            app.Type("signup_phoneInput", "13900000008");
            app.Click("signup_sendcodeBtn");
            app.WaitText("signup_sendcodeBtn", "59s");
            // Picks a code sure to differ from Sms(): 000000, unless that is the real code, in
            // which case 000001.
            app.Type("signup_codeInput", "000000" == Sms() ? "000001" : "000000");
            app.Click("signup_nextBtn");
            app.WaitText("infoLabel", "Wrong verification code");
            Assert.True(app.Shown("signupPanel"));
            Assert.False(app.Shown("signupPanel2"));
        }

        [Fact]
        public void AutoStartWritesRunEntryAndConnectsAfterSignIn()
        {
            App app = Start();
            // Checking the box must store autorun as true and write a Run value. That value must
            // end with the test host's name, with any .vshost removed from the domain's friendly
            // name, followed by a closing quote.
            Ui.Run(() => app.Get<CheckBox>("autostartBtn").Checked = true);
            Assert.Equal("true", Stored("autorun"));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                Assert.EndsWith(AppDomain.CurrentDomain.FriendlyName.Replace(".vshost", "") + "\"", (String)run.GetValue("CloudConnect"));
            }
            app.Dispose();

            App next = Start();
            // A fresh App must read the setting back as checked. With it set, the App must connect
            // by itself after sign-in, so the test waits for TunConnected and the Disconnect label
            // without clicking connect.
            Assert.True(Ui.Run(() => next.Get<CheckBox>("autostartBtn").Checked));
            SignIn(next, "grace@corp", "Passw0rd!");
            Ui.Until(() => next.Get<bool>("TunConnected") && next.Text("connectBtn") == "Disconnect", "the connect");
            // Unchecking the box must store false and remove the Run value altogether.
            Ui.Run(() => next.Get<CheckBox>("autostartBtn").Checked = false);
            Assert.Equal("false", Stored("autorun"));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                Assert.Null(run.GetValue("CloudConnect"));
            }
        }

        [Fact]
        public void SignOutForgetsSecret()
        {
            App app = Start();
            SignIn(app, "grace@corp", "Passw0rd!");
            app.WaitShown("connectPanel");
            app.Click("signoutBtn");
            Assert.True(app.Shown("loginPanel"));
            Assert.False(app.Shown("connectPanel"));
            // Sign-out must empty the secret both in Common and in the stored value, and must
            // clear the password box.
            Assert.Equal("", Common.secret());
            Assert.Equal("", Stored("secret"));
            Assert.Equal("", app.Text("passwordInput"));
        }

        [Fact]
        public void TrayClickShowsHiddenWindowAndHidesConnectedOne()
        {
            App app = Start();
            // Calls the tray handler directly with a single left click.
            Action click = () => app.Call("notifyIcon_MouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Ui.Run(() => app.Form.Hide());
            click();
            Assert.True(Ui.Run(() => app.Form.Visible));
            Assert.Equal(FormWindowState.Normal, Ui.Run(() => app.Form.WindowState));
            // TunConnected is set by hand to reach the other branch: when connected, the same
            // click hides the window. It is set back to false at the end.
            app.Set("TunConnected", true);
            click();
            Assert.False(Ui.Run(() => app.Form.Visible));
            app.Set("TunConnected", false);
        }

        [Fact]
        public void FailedRequestRunsCallersFailureBranch()
        {
            // The API server is stopped before Start. Sign-in must then show Unable To Connect
            // Server and stay on the login panel.
            Server.Stop();
            App app = Start();
            SignIn(app, "grace@corp", "Passw0rd!");
            Assert.Equal("Unable To Connect Server", app.Text("infoLabel"));
            Assert.True(app.Shown("loginPanel"));
        }

        [Fact]
        public void FocusOnKeyBindingFieldEmptiesIt()
        {
            App app = Start();
            SignIn(app, "frank@corp", "Passw0rd!");
            app.WaitShown("setu2fPanel");
            app.Type("setu2fInput", "stale");
            app.Type("secretkeyInput", "other");
            // Both GotFocus and MouseClick on the binding field must empty it. The field is
            // refilled between the two events so that each one is checked on its own.
            Ui.Raise(app.Get<TextBox>("setu2fInput"), "OnGotFocus", EventArgs.Empty);
            Assert.Equal("", app.Text("setu2fInput"));
            app.Type("setu2fInput", "stale");
            Ui.Raise(app.Get<TextBox>("setu2fInput"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.Equal("", app.Text("setu2fInput"));
        }
    }
}
