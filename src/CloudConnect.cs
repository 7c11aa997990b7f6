/*
 * Runs a Windows Forms client that signs a user in, walks them through second-factor setup,
 * password reset and sign-up, and then opens a tunnel through a ClientTap object. Each button
 * handler packs an "action" and field values into a dictionary and passes it to Common.apiProcess
 * with a callback; the callback reads the reply dictionary and swaps which panel is visible. All
 * panels share one spot on the form, so only the one with Visible set is seen. Callbacks and
 * events mostly just set flags such as doDisconnect, doReconnect, beMsg and hasNetwork. A 100 ms
 * timer acts on those flags and also runs the resend countdowns, keepalives and periodic session
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Net.Http.Headers;
using System.Net.Http;

namespace IxneVio
{
    public partial class CloudConnect : Form
    {
        /// <summary>
        /// Declared to return int here; IsActive wraps the result back into an IntPtr before
        /// comparing it with the foreground handle.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int FindWindow(String className, String titleName);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Base address for Common.initAPI in CC_Load, also used to build the two-step QR-code
        /// image address in logined. The environment variable wins over the built-in default when
        /// it is set.
        /// </summary>
        private String API = Environment.GetEnvironmentVariable("CLOUDCONNECT_API") ?? "https://api.talvetia.example/";

        /// <summary>
        /// Written by NetworkChangedCallback. timer_Tick reads it to show the offline message and
        /// to retry autoLogin once the network is back.
        /// </summary>
        private bool hasNetwork = true;

        /// <summary>
        /// Finds this form by its window title and compares that handle with whatever window
        /// currently has the foreground.
        /// </summary>
        static bool IsActive()
        {
            IntPtr foregroundWindowHandle = GetForegroundWindow();
            int myWindowId = FindWindow(null, "CloudConnect");
            IntPtr myWindowHandle = new IntPtr(myWindowId);

            return foregroundWindowHandle == myWindowHandle;
        }

        /// <summary>
        /// Set in CC_Load when the UI culture is not Chinese. Every user-facing string picks its
        /// English or Chinese text from this flag, and it is passed on to UpdateForm.
        /// </summary>
        public static bool isEN = false;
        /// <summary>
        /// Maps the keys CTN, CUN and CMN to server addresses from the initConnectSession reply.
        /// Each successful reply overwrites all three entries.
        /// </summary>
        private Dictionary<String, Object> pop = new Dictionary<string, object>();

        /// <summary>
        /// Set from "token" on a successful login and sent back as "token" when connect opens a
        /// session.
        /// </summary>
        private String connectToken = "";

        private ClientTap cTap;
        /// <summary>
        /// Becomes true in connectSessionInited before connect_cb reports the outcome. It is
        /// cleared by disconnect, by a failing connect_cb, and by a dead stream found in
        /// timer_Tick.
        /// </summary>
        bool TunConnected = false;
        /// <summary>
        /// Seconds left before the SMS resend button works again. Set to 60 after a code is sent
        /// and lowered once per second by timer_Tick, which shows the remaining seconds on the
        /// button.
        /// </summary>
        private int sendcode_time_count = 0;
        /// <summary>
        /// Same countdown as sendcode_time_count, but for the password-reset panel's send button.
        /// </summary>
        private int reset_sendcode_time_count = 0;
        /// <summary>
        /// Same countdown as sendcode_time_count, but for the sign-up panel's send button.
        /// </summary>
        private int signup_sendcode_time_count = 0;
        private bool autostart = false;
        /// <summary>
        /// Seconds until the window hides itself. connect_cb sets it to 2; disconnect and a failed
        /// adapter check reset it to 0, which stops the hide.
        /// </summary>
        private int autohide = 0;
        /// <summary>
        /// Two-step reconnect state. 0 means idle. 2 is requested by eventMsg, and the next
        /// one-second pass calls disconnect and moves it to 1. The pass after that resets it to 0
        /// and calls connect.
        /// </summary>
        private int doReconnect = 0;
        /// <summary>
        /// Seconds left in the virtual-adapter check that starts after a connect. Set to 9 on
        /// success; a passing check at 6 or 4 ends it early, and reaching 0 runs the final check.
        /// </summary>
        private int donetworkCheck = 0;
        /// <summary>
        /// Marks that the network was lost, so timer_Tick calls autoLogin once hasNetwork turns
        /// true again.
        /// </summary>
        private bool doRelogin = false;
        /// <summary>
        /// Set by eventMsg and connect_cb. timer_Tick performs the disconnect on its next tick and
        /// brings the window forward.
        /// </summary>
        private bool doDisconnect = false;
        /// <summary>
        /// Read at the end of disconnect to decide whether connectBtn is enabled again.
        /// </summary>
        private bool onExit = false;
        /// <summary>
        /// Message waiting to be shown in infoLabel. timer_Tick shows it on the next tick and then
        /// sets it back to null.
        /// </summary>
        private string beMsg = null;
        /// <summary>
        /// Set to 1 at the end of CC_Load, so toLoginPanel, which moves focus, runs from the first
        /// timer tick instead of during the load.
        /// </summary>
        private int _toLoginPanel = 0;
        /// <summary>
        /// Filled in CC_Load with every panel, so that initPos can stack them all in one place.
        /// </summary>
        private List<FlowLayoutPanel> panelItems = new List<FlowLayoutPanel>();
        /// <summary>
        /// Start of the current connect attempt. connect_cb turns it into the elapsed milliseconds
        /// it logs.
        /// </summary>
        private DateTime connect_start_time;
        /// <summary>
        /// Time of the last keepalive pass in timer_Tick. It decides whether a keepalive or a
        /// stream check runs on the next 3-second pass.
        /// </summary>
        private DateTime last = DateTime.Now;
        /// <summary>
        /// Counts 100 ms ticks. Multiples of 10 run the once-a-second work, multiples of 30 run the
        /// 3-second work, and multiples of 600 run the roughly one-minute work.
        /// </summary>
        private ulong timer_n = 0;

        public CloudConnect()
        {
            // Tells the theme not to draw the caption text or icon in the window's non-client
            // area.
            InitializeComponent();
            NonClientRegionAPI.SetWindowThemeAttributes(this.Handle, NonClientRegionAPI.WTNCA.NODRAWCAPTION | NonClientRegionAPI.WTNCA.NODRAWICON);
        }
        /// <summary>
        /// Gives every panel loginPanel's Top and centres it across bgBox. Left is worked out
        /// before the 3-pixel widening: with a bgBox 400 wide and a panel 300 wide, Left becomes 50
        /// and Width becomes 303. All panels end up hidden, so the caller has to show one
        /// afterwards.
        /// </summary>
        private void initPos()
        {
            foreach (FlowLayoutPanel p in panelItems)
            {
                p.Visible = false;
                p.Top = loginPanel.Top;
                p.Left = (bgBox.Width - p.Width) / 2;
                p.Width = p.Width + 3;
            }
        }
        /// <summary>
        /// Restores the second-factor field saved from the last login reply, shows the login panel
        /// and focuses the first empty visible field. The order is user, password, SMS code,
        /// two-step code, then key. The sms and totp/u2f branches of swapAuthenticator empty their
        /// code field, so after a swap that field is usually the one that gets focus.
        /// </summary>
        private void toLoginPanel()
        {
            String auth = Common.GetRegistData("authenticator");
            swapAuthenticator(auth);

            loginPanel.Visible = true;
            if (userInput.Text.Length == 0)
            {
                userInput.Focus();
            } else if (passwordInput.Visible && passwordInput.Text.Length==0)
            {
                passwordInput.Focus();
            } else if (codeInput.Visible && codeInput.Text.Length == 0)
            {
                codeInput.Focus();
            } else if (secondcodeInput.Visible && secondcodeInput.Text.Length == 0)
            {
                secondcodeInput.Focus();
            } else if (secretkeyInput.Visible && secretkeyInput.Text.Length == 0)
            {
                secretkeyInput.Focus();
            }
        }
        /// <summary>
        /// Runs on every local address change. Server routes are reset on the tap, and only the
        /// hasNetwork flag is updated; no controls change here, and timer_Tick reacts to the flag.
        /// </summary>
        public void NetworkChangedCallback(object sender, EventArgs e)
        {
            if (cTap != null)
            {
                cTap.resetServerRoutes();
            }
            hasNetwork = Common.IsNetworkAvailable();
        }
        private void CC_Load(object sender, EventArgs e)
        {
            // Must run before any Common.apiProcess call below, including the version check.
            Common.initAPI(API, "YOUR_API_KEY");
            NetworkChange.NetworkAddressChanged +=  new NetworkAddressChangedEventHandler(NetworkChangedCallback);
            // For example "zh-CN" keeps the Chinese text, while "en-US" or "fr-FR" switch to
            // English. isEN is never set back to false here.
            if (!CultureInfo.CurrentUICulture.Name.ToLower().Contains("zh"))
            {
                isEN = true;
            }
            if (isEN)
            {
                copyrightLabel.Text = "©2022 TALVETIA";
                label4username0.Text = "Username";
                label4nickname.Text = "Fullname";
                label4comment.Text = "Notes";
                label4newpassword0.Text = "Login Password";
                signup_Btn.Text = "Create Your Network Account";
                backBtn6.Text = "Back";

                label4username.Text = "Username";
                connectBtn.Text = "Connect To CloudNetwork";
                signoutBtn.Text = "Sign Out";
                autostartBtn.Text = "Auto Start";

                /* Login */
                label4username2.Text = "Username";
                codeLabel.Text = "SMS Verification code";
                sendcodeBtn.Text = "Send Code";
                passwordLabel.Text = "Password";
                secondcodeLabel.Text = "2-Step Verification code";
                secretkeyLabel.Text = "Yubico Key";
                signinBtn.Text = "Sign In";
                signupBtn.Text = "Sign Up";
                resetpwBtn.Text = "Forgot Password";

                /* Reset Password */
                label4username3.Text = "Username";
                label5.Text = "SMS Verification code";                
                reset_sendcodeBtn.Text = "Send Code";
                resetBtn.Text = "Next";
                backBtn1.Text = "Back";
                /* U2F */
                label4username4.Text = "Username";
                label4secretkey.Text = "Yubico Key";
                setu2fBtn.Text = "Binding Yubico Key";
                backBtn3.Text = "Back";
                /* New Password */
                label4username5.Text = "Username";
                label4newpassword.Text = "New Password";
                setnewpwBtn.Text = "Set New Password";
                backBtn2.Text = "Back";
                /* TOTP */
                label4username6.Text = "Username";
                label4secondcode2.Text = "2-Step Verification code";
                settotpBtn.Text = "Binding 2-Step Verification";
                backBtn4.Text = "Back";


                /* Signup 1 */
                label4groupname.Text = "Service Domain";
                label4phone.Text = "Phone Number";
                label4smscode.Text = "SMS Verification Code";                
                signup_sendcodeBtn.Text = "Send Code";
                signup_nextBtn.Text = "Next";
                backBtn5.Text = "Back";
            }

            // The tap reports numeric status codes through eventMsg, which only sets flags for
            // timer_Tick to act on.
            cTap = new ClientTap();
            cTap.setMessageCallback(new ClientTap.MessageEventHandler(eventMsg));

            // Code and password fields select their whole text on focus or click, so typing
            // replaces it. The two key fields below are emptied instead.
            codeInput.GotFocus += delegate (Object a, EventArgs b) { codeInput.SelectAll(); };
            codeInput.MouseClick += delegate (Object a, MouseEventArgs b) { codeInput.SelectAll(); };
            codeInput.KeyDown += new KeyEventHandler(inputKeyDown);

            secondcodeInput.GotFocus += delegate (Object a, EventArgs b) { secondcodeInput.SelectAll(); };
            secondcodeInput.MouseClick += delegate (Object a, MouseEventArgs b) { secondcodeInput.SelectAll(); };
            secondcodeInput.KeyDown += new KeyEventHandler(inputKeyDown);

            settotpCodeInput.GotFocus += delegate (Object a, EventArgs b) { settotpCodeInput.SelectAll(); };
            settotpCodeInput.MouseClick += delegate (Object a, MouseEventArgs b) { settotpCodeInput.SelectAll(); };
            settotpCodeInput.KeyDown += new KeyEventHandler(inputKeyDown);

            passwordInput.GotFocus += delegate (Object a, EventArgs b) { passwordInput.SelectAll(); };
            passwordInput.MouseClick += delegate (Object a, MouseEventArgs b) { passwordInput.SelectAll(); };
            passwordInput.KeyDown += new KeyEventHandler(inputKeyDown);

            secretkeyInput.GotFocus += delegate (Object a, EventArgs b) { secretkeyInput.Text = ""; };
            secretkeyInput.MouseClick += delegate (Object a, MouseEventArgs b) { secretkeyInput.Text = ""; };
            secretkeyInput.KeyDown += new KeyEventHandler(inputKeyDown);

            setu2fInput.GotFocus += delegate (Object a, EventArgs b) { setu2fInput.Text = ""; };
            setu2fInput.MouseClick += delegate (Object a, MouseEventArgs b) { setu2fInput.Text = ""; };

            // Widens the form by the frame width (Width minus ClientSize.Width), so the client
            // area matches bgBox. For example, a bgBox 400 wide with a 384-wide client gives a
            // 416-wide form.
            this.Width = this.bgBox.Width;
            this.Width = this.Width + (this.Width - this.ClientSize.Width);
            this.Height = this.bgBox.Height+ SystemInformation.Border3DSize.Height;
            this.Left = (Screen.GetBounds(this).Width - this.Width) / 2;
            // The extra 120 lifts the window 60 pixels above the true vertical centre.
            this.Top = (Screen.GetBounds(this).Height - this.Height - 120) / 2;
            // The second-factor fields start hidden; swapAuthenticator shows the group that the
            // server asks for.
            this.codeLabel.Visible = false;
            this.codeInput.Visible = false;
            sendcodeBtn.Visible = false;
            this.secondcodeLabel.Visible = false;
            this.secondcodeInput.Visible = false;
            this.secretkeyLabel.Visible = false;
            this.secretkeyInput.Visible = false;
            sendcodeBtn.Height = this.userInput.Height;
            reset_sendcodeBtn.Height = this.userInput.Height;
            signup_sendcodeBtn.Height = this.userInput.Height;
            // Every switchable panel must be in this list, or initPos will not move and hide it.
            this.panelItems.Add(loginPanel);
            this.panelItems.Add(connectPanel);
            this.panelItems.Add(resetPanel);
            this.panelItems.Add(newpwPanel);
            this.panelItems.Add(settotpPanel);
            this.panelItems.Add(setu2fPanel);
            this.panelItems.Add(signupPanel);
            this.panelItems.Add(signupPanel2);

            initPos();

            // Re-shows the login panel right after initPos hid everything.
            loginPanel.Visible = true;
            if (Common.isWindows10)
            {
                notifyIcon.Icon = Common.GetIconFromEmbeddedResource("icon-white", Color.Gray);
            }
            else
            {
                notifyIcon.Icon = Common.GetIconFromEmbeddedResource("icon-gray");
            }

            // The tray menu holds a single exit item, which disconnects before quitting.
            System.Windows.Forms.MenuItem exit = new System.Windows.Forms.MenuItem(isEN ? "Exit" : "退出");
            exit.Click += new System.EventHandler(quit);
            notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu();
            notifyIcon.ContextMenu.MenuItems.Add(exit);

            infoLabel.Text = "";
            infoLabel.ForeColor = ColorTranslator.FromHtml("#FD9F09");
            signupBtn.ForeColor = ColorTranslator.FromHtml("#6FBD4B");


            String[] ver = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
            this.versionLabel.Text = "v" + ver[0] + "." + (int.Parse(ver[1]) * 100 + int.Parse(ver[2])).ToString("D2");


            Dictionary<string, Object> values = new Dictionary<string, object>
            {
                { "action", "checkVersion" },
                { "deviceType", Common.deviceName() },
                { "version", this.versionLabel.Text.Replace("v","") },
            };

            // checkVersion turns the version label into an update link if the reply offers a newer
            // build.
            Common.apiProcess(values, checkVersion);

            // Pre-fills the saved username and logs in with the stored secret when both exist, so
            // no password is needed.
            userInput.Text = Common.username();
            _toLoginPanel = 1;
            if (Common.username().Length > 0 && Common.secret().Length > 0)
            {
                autoLogin();
            }
            // Only the exact string "true" enables autostart. Setting Checked to true raises
            // autostartBtn_CheckedChanged, which writes the boot entry and registry value again.
            String autorun = Common.GetRegistData("autorun");
            if (autorun == "true")
            {
                this.autostart = true;
                this.autostartBtn.Checked = true;
            }
            else
            {
                this.autostart = false;
            }

        }
        /// <summary>
        /// Tears the tunnel down before the message loop ends.
        /// </summary>
        public void quit(System.Object sender, System.EventArgs e)
        {
            disconnect();
            Application.Exit();
        }
        /// <summary>
        /// Turns tap status codes into flags and pending messages; timer_Tick does the actual
        /// disconnect or reconnect. Codes of 10000 or less are ignored. Because of the else-if
        /// order, a 10013 that arrives while doReconnect is already nonzero falls through to the
        /// last branch and is reported as a server error with a disconnect.
        /// </summary>
        public void eventMsg(int data) {
            if (data == 10013 && doReconnect == 0)
            {
                doReconnect = 2;
            } else if (data == 10015)
            {
                doDisconnect = true;
            } else if (data == 10016)
            {
                beMsg = isEN?"Unable To Connect Server": "无法连接服务器";
                doDisconnect = true;
            } else if (data == 11014)
            {
                beMsg = isEN ? "Login Session Error" : "登录 SESSION 错误";
                doDisconnect = true;
            } else if (data == 11013)
            {
                beMsg = isEN ? "Service Domain has been disabled" : "账户组已被禁用";
                doDisconnect = true;
            } else if (data>10000)
            {
                beMsg = isEN ? "Server Error":"服务器错误";
                doDisconnect = true;
            }
        }
        private void timer_Tick(object sender, EventArgs e)
        {
            // Forces the interval to 100 ms, which the tick counts below assume.
            timer.Interval = 100;
            
            timer_n += 1;
            // Deferred call set up by CC_Load.
            if (this._toLoginPanel == 1)
            {
                this._toLoginPanel = 0;
                toLoginPanel();
            }
            // One-second section.
            if (timer_n % 10 == 0)
            {
                // With autohide at 2, the window hides on the second one-second pass after a
                // successful connect.
                if (this.autohide > 0)
                {
                    this.autohide = this.autohide - 1;
                    if (this.autohide <= 0)
                    {
                        this.Hide();
                    }
                }
                
                // After a connect sets 9, the value counts 8, 7, 6 and so on. At 6 and at 4 a
                // passing adapter check ends the wait early. At 0 a last check runs, and a failure
                // there queues a message and a disconnect, which the doDisconnect block handles
                // later in this same tick.
                if (this.donetworkCheck > 0)
                {
                    this.donetworkCheck = this.donetworkCheck - 1;
                    if (this.donetworkCheck <= 0)
                    {
                        if (this.TunConnected)
                        {
                            if (this.cTap.checkNetworkOK() != true)
                            {
                                this.autohide = 0;
                                this.beMsg = isEN ? "Virtual network card setup failed, Please reconnect" : "虚拟网卡设置失败，请重新连接";
                                this.doDisconnect = true;
                            }
                            else
                            {
                                this.connectBtn.Enabled = true;
                            }
                        }

                    }
                    else if (this.donetworkCheck == 4 || this.donetworkCheck == 6)
                    {
                        if (this.cTap.checkNetworkOK())
                        {
                            this.donetworkCheck = 0;
                        }
                    }
                }

                if (this.sendcode_time_count > 0)
                {
                    this.sendcode_time_count = this.sendcode_time_count - 1;
                    if (this.sendcode_time_count > 0)
                    {
                        this.sendcodeBtn.Text = this.sendcode_time_count.ToString() + "s";
                    }
                    else
                    {
                        this.sendcodeBtn.Text = isEN?"Send Code":"发送验证码";
                        this.sendcodeBtn.Enabled = true;
                    }
                }
                if (this.reset_sendcode_time_count > 0)
                {
                    this.reset_sendcode_time_count = this.reset_sendcode_time_count - 1;
                    if (this.reset_sendcode_time_count > 0)
                    {
                        this.reset_sendcodeBtn.Text = this.reset_sendcode_time_count.ToString() + "s";
                    }
                    else
                    {
                        this.reset_sendcodeBtn.Text = isEN ? "Send Code" : "发送验证码";
                        this.reset_sendcodeBtn.Enabled = true;
                    }
                }
                if (this.signup_sendcode_time_count > 0)
                {
                    this.signup_sendcode_time_count = this.signup_sendcode_time_count - 1;
                    if (this.signup_sendcode_time_count > 0)
                    {
                        this.signup_sendcodeBtn.Text = this.signup_sendcode_time_count.ToString() + "s";
                    }
                    else
                    {
                        this.signup_sendcodeBtn.Text = isEN ? "Send Code" : "发送验证码";
                        this.signup_sendcodeBtn.Enabled = true;
                    }
                }
                
                // Split over two one-second passes. disconnect still sees doReconnect as 2, so its
                // balloon reads "Reconnecting". connect runs on the following pass.
                if (this.doReconnect==2)
                {
                    disconnect();
                    this.doReconnect = 1;
                }
                else if (this.doReconnect == 1)
                {
                    this.infoLabel.Text = "";
                    this.doReconnect = 0;
                    connect();
                }
            }
            // Queued disconnects are handled here, on the UI thread. The window is brought forward
            // so the user sees the message in beMsg.
            if (this.doDisconnect == true)
            {
                this.doDisconnect = false;
                this.disconnect();                
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            }
            // The first tick with no network sets doRelogin and the offline text. The first tick
            // with the network back clears both and tries autoLogin, which does nothing without a
            // stored secret.
            if (this.doRelogin == false && this.hasNetwork == false)
            {
                this.doRelogin = true;
                this.infoLabel.Text = isEN ? "Network Unavailable":"本地网络已断开";
            }
            if (this.doRelogin && this.hasNetwork)
            {
                this.doRelogin = false;
                this.infoLabel.Text = "";
                this.autoLogin();
            }
            // Handled after the disconnect above, so a message queued together with a disconnect
            // is the last text written this tick.
            if (this.beMsg != null)
            {
                this.infoLabel.Text = beMsg;
                beMsg = null;
            }

            if (timer_n % 30 == 0)
            {
                // run once 3 sec
                // send keep alive and check data stream
        
                if (this.cTap!=null && this.TunConnected && this.cTap.vpnStream!=null)
                {
                    if (this.last.AddSeconds(10) < DateTime.Now)
                    {
                        this.cTap.vpnStream.SendKeepAlive(true);
                        this.last = DateTime.Now.AddSeconds(-5);
                        return;
                    }
                    else if (this.last.AddSeconds(4) < DateTime.Now)
                    {
                        this.cTap.vpnStream.SendKeepAlive(false);
                        this.last = DateTime.Now;
                        return;
                    }
                    else if (this.cTap.CheckStream()==false)
                    {
                        this.donetworkCheck = 0;
                        this.TunConnected = false;
                        this.infoLabel.Text = isEN?"Disconnected":"服务器网络已断开";
                        try
                        {
                            this.cTap.disconnectAction();
                        }
                        catch
                        {

                        }
                        
                    }
                }
                this.last = DateTime.Now;
            }
            // Runs about once a minute while connected. Since 600 is a multiple of 30, the check
            // is skipped on a tick where a keepalive branch above returned early.
            if (this.TunConnected && (timer_n % 600) == 0)
            {
                this.checkConnection();
            }
        }

        /// <summary>
        /// Minimizing while connected hides the window to the tray.
        /// </summary>
        private void CC_SizeChanged(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized && this.TunConnected)
            {
                this.Hide();
            }
        }
        /// <summary>
        /// Sends every factor field, including empty ones, and lets the server's reply decide what
        /// comes next. The key field is emptied once it has been read. The panel stays disabled
        /// until logined enables it again.
        /// </summary>
        private void signinBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "login";
            args["udid"] = Common.udid();
            args["deviceType"] = Common.deviceName();
            args["username"] = userInput.Text;
            args["password"] = passwordInput.Text;
            args["code"] = codeInput.Text;
            args["totp"] = secondcodeInput.Text;
            args["u2f"] = secretkeyInput.Text;
            
            String[] ver = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
            args["version"] = ver[0] + "." + (int.Parse(ver[1]) * 100 + int.Parse(ver[2])).ToString("D2");

            secretkeyInput.Text = "";
            loginPanel.Enabled = false;
            Common.initHttpClient();

            Common.apiProcess(args,logined);
        }

        /// <summary>
        /// Enter in the password, SMS code, two-step code or key field submits the login.
        /// settotpCodeInput is also wired to this handler but is not in the list, so Enter there
        /// does nothing.
        /// </summary>
        private void inputKeyDown(Object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return) {
                if (sender.Equals(secretkeyInput)|| sender.Equals(codeInput) || sender.Equals(secondcodeInput) || sender.Equals(passwordInput)) {
                    signinBtn_Click(sender, e);
                }
            }                   
        }
        /// <summary>
        /// Shows one factor group for "sms", "totp" or "u2f", matched case-sensitively, and hides
        /// all of them for any other value, including "". Only the totp and u2f branches move
        /// focus.
        /// </summary>
        private void swapAuthenticator(String type) {
            if (type.Equals("sms")) {
                this.codeInput.Visible = true;
                this.codeInput.Text = "";
                this.codeLabel.Visible = true;
                this.sendcodeBtn.Visible = true;
                this.secondcodeLabel.Visible = false;
                this.secondcodeInput.Visible = false;
                this.secretkeyLabel.Visible = false;
                this.secretkeyInput.Visible = false;
            }
            else if (type.Equals("totp")) {
                this.secondcodeLabel.Visible = true;
                this.secondcodeInput.Visible = true;
                this.secondcodeInput.Text = "";
                this.secondcodeInput.Focus();
                this.codeLabel.Visible = false;
                this.codeInput.Visible = false;
                this.sendcodeBtn.Visible = false;
                this.secretkeyLabel.Visible = false;
                this.secretkeyInput.Visible = false;
            }
            else if (type.Equals("u2f"))
            {
                this.secretkeyLabel.Visible = true;
                this.secretkeyInput.Visible = true;
                this.secretkeyInput.Text = "";
                this.secretkeyInput.Focus();
                this.codeLabel.Visible = false;
                this.codeInput.Visible = false;
                this.sendcodeBtn.Visible = false;
                this.secondcodeLabel.Visible = false;
                this.secondcodeInput.Visible = false;
            }
            else
            {
                this.codeLabel.Visible = false;
                this.codeInput.Visible = false;
                this.sendcodeBtn.Visible = false;
                this.secondcodeLabel.Visible = false;
                this.secondcodeInput.Visible = false;
                this.secretkeyLabel.Visible = false;
                this.secretkeyInput.Visible = false;
            }
        }

        /// <summary>
        /// Logs in with the stored username and secret instead of a password. It does nothing
        /// unless both are non-empty.
        /// </summary>
        private void autoLogin()
        {
            if (Common.username().Length > 0 && Common.secret().Length > 0)
            {
                loginPanel.Enabled = false;
                Dictionary<string, Object> args = new Dictionary<string, Object>();

                args["action"] = "login";
                args["udid"] = Common.udid();
                args["deviceType"] = Common.deviceName();
                args["username"] = Common.username();
                args["secret"] = Common.secret();
                String[] ver = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
                args["version"] = ver[0] + "." + (int.Parse(ver[1]) * 100 + int.Parse(ver[2])).ToString("D2");

                infoLabel.Text = "";
                Common.apiProcess(args, logined);
            }
        }
        /// <summary>
        /// A null reply is ignored. userinfo replaces the info text, or clears it when absent. Only
        /// an explicit "ok" of false shows msg and disconnects; a reply with no "ok" leaves the
        /// tunnel up.
        /// </summary>
        private void connectionChecked(Dictionary<string, Object> data) {
            if (data!=null)
            {
                if (data.ContainsKey("userinfo")) {
                    userinfoLabel.Text = (String)data["userinfo"];
                } else {
                    userinfoLabel.Text = "";
                }
                if (data.ContainsKey("ok") && (bool)data["ok"] == false)
                {
                    if (data.ContainsKey("msg"))
                    {
                        infoLabel.Text = (String)data["msg"];
                    }
                    disconnect();
                }
            }
        }
        /// <summary>
        /// Asks the server whether the current session is still valid. It is sent only while
        /// connected and only with a stored secret.
        /// </summary>
        private void checkConnection()
        {
            if (Common.username().Length > 0 && Common.secret().Length > 0)
            {
                if (this.TunConnected)
                {
                    Dictionary<string, Object> args = new Dictionary<string, Object>();
                    args["action"] = "checkConnection";
                    args["udid"] = Common.udid();
                    args["deviceType"] = Common.deviceName();
                    args["username"] = Common.username();
                    args["secret"] = Common.secret();
                    Common.apiProcess(args, connectionChecked);
                }
            }
        }

        /// <summary>
        /// Opens the update dialog modally for the address saved by checkVersion.
        /// </summary>
        protected void LB_Click(object sender, EventArgs e)
        {
            UpdateForm updateFormDlg = new UpdateForm(this.update_url, isEN);
            updateFormDlg.ShowDialog(this);
        }

        /// <summary>
        /// Filled by checkVersion only when the server offers an update.
        /// </summary>
        protected string update_url = "";
        /// <summary>
        /// Needs both "version" and "url". The label then reads, for example, "Update To v2.110,
        /// Current v2.105". Each call adds another Click handler, and CC_Load makes this call once.
        /// </summary>
        private void checkVersion(Dictionary<string, Object> data) {
            if (data != null)
            {
                if (data.ContainsKey("version") && data.ContainsKey("url"))
                {
                    this.update_url = (String)data["url"];
                    this.versionLabel.ForeColor = Color.FromArgb(0, 123, 255);
                    this.versionLabel.Cursor = Cursors.Hand;
                    this.versionLabel.Text = (isEN ? "Update To v" : "更新到新版本 v") + (String)data["version"] + (isEN ? ", Current ": ", 当前 ") + this.versionLabel.Text;
                    this.versionLabel.Click += new System.EventHandler(this.LB_Click);
                }
            }            
        }
        /// <summary>
        /// Handles replies from both signinBtn_Click and autoLogin. The order is: enable the panel
        /// again, save the authenticator type, handle success, then server codes, then msg. A reply
        /// with "ok" false clears the stored secret so later autoLogin calls stop; a reply with no
        /// "ok" keeps it.
        /// </summary>
        private void logined(Dictionary<string, Object> data)
        {
            loginPanel.Enabled = true;
            if (data != null)
            {
                if (data.ContainsKey("authenticator"))
                {
                    String auth = (String)data["authenticator"];
                    Common.WTRegedit("authenticator", auth);
                }
                if (data.ContainsKey("ok") && (bool)data["ok"] == true)
                {
                    // The success path expects "token" and "username" in the reply.
                    this.connectToken = (String)data["token"];
                    this.loginPanel.Visible = false;
                    String u = (String)data["username"];
                    // Masks the middle of the name, e.g. "abcdefghijk" becomes "abc****hijk". A
                    // name shorter than 7 characters keeps at most its first 3, e.g. "ivy****".
                    u = u.Substring(0, Math.Min(3, u.Length)) + "****" + u.Substring(Math.Min(7, u.Length));
                    this.connectUserLabel.Text = u;
                    this.connectPanel.Visible = true;
                    if (data.ContainsKey("info")) {
                        userinfoLabel.Text = (String)data["info"];
                    } else {
                        userinfoLabel.Text = "";
                    }
                    bool next = false;
                    // The "next" flag is passed to Common.setSecret together with the secret.
                    if (data.ContainsKey("next") && (bool)data["next"]==true)
                    {
                        next = true;
                    }
                    // The username is saved only together with a secret, so autoLogin always finds
                    // a matching pair.
                    if (data.ContainsKey("secret"))
                    {
                        Common.setUsername((String)data["username"]);
                        Common.setSecret((String)data["secret"],next);
                    }

                    // With autostart on, a successful login connects straight away.
                    if (this.autostart == true)
                    {
                        connect();
                    }
                } else if (data.ContainsKey("ok"))
                {
                    Common.setSecret("", false);
                }
                // These exact code strings either show one factor field on the login panel or
                // switch to an enrollment panel. In each enrollment panel the username is locked
                // to the value the server sent.
                if (data.ContainsKey("code"))
                {
                    if (data["code"].Equals("NEED SMS CODE"))
                    {
                        swapAuthenticator("sms");
                    } else if (data["code"].Equals("NEED TOTP"))
                    {
                        swapAuthenticator("totp");
                    }else if (data["code"].Equals("NEED U2F TOKEN"))
                    {
                        swapAuthenticator("u2f");
                    }
                    else if (data["code"].Equals("SET NEW PASSWORD")){
                        this.newpwPanel.Visible = true;
                        this.loginPanel.Visible = false;
                        newpwUserInput.Text = (String)data["username"];
                        newpwUserInput.Enabled = false;
                    } else if (data["code"].Equals("SET NEW TOTP TOKEN"))
                    {
                        this.settotpPanel.Visible = true;
                        this.loginPanel.Visible = false;
                        // PictureBox.Load fetches the QR image synchronously, so this call blocks
                        // the UI thread until the download finishes.
                        settotp_qrcodeBox.Load(API+"/aaa/?qrcode="+(String)data["qrcode"]);
                        settotpCodeInput.Text = "";
                        settotpCodeInput.Focus();
                        settotpUserInput.Text = (String)data["username"];
                        settotpUserInput.Enabled = false;
                    }
                    else if (data["code"].Equals("SET NEW U2F TOKEN"))
                    {
                        this.setu2fPanel.Visible = true;
                        this.loginPanel.Visible = false;
                        setu2fInput.Text = "";
                        setu2fInput.Focus();
                        setu2fuserInput.Text = (String)data["username"];
                        setu2fuserInput.Enabled = false;
                    }
                }
                if (data.ContainsKey("msg"))
                {
                    infoLabel.Text = (String)data["msg"];
                }
            }
        }


        /// <summary>
        /// The button stays disabled until codesended either starts the 60-second countdown or
        /// reports a failure.
        /// </summary>
        private void sendcodeBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "sendcode";
            args["username"] = userInput.Text;
            sendcodeBtn.Enabled = false;
            Common.apiProcess(args, codesended);
        }



        /// <summary>
        /// The reply must contain "ok", or the cast throws. On failure the button is enabled again
        /// only when the reply also carries msg.
        /// </summary>
        private void codesended(Dictionary<string, Object> data)
        {
            if (data != null)
            {
                if ((bool)data["ok"])
                {
                    this.sendcode_time_count = 60;
                    if (data.ContainsKey("msg"))
                    { 
                        infoLabel.Text = (String)data["msg"];
                    }
                }
                else
                {
                    if (data.ContainsKey("msg"))
                    { 
                        infoLabel.Text = (String)data["msg"];                        
                        this.sendcodeBtn.Enabled = true;
                    }
                }
            }
        }
        private void codeInput_Click(object sender, EventArgs e)
        {
            codeInput.Text = "";
        }

        /// <summary>
        /// Disconnects, clears the stored secret and every secret field, and goes back to the login
        /// panel, keeping only the username.
        /// </summary>
        private void signoutBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";
            disconnect();
            Common.setSecret("", true);
            secondcodeInput.Text = "";
            secretkeyInput.Text = "";
            passwordInput.Text = "";
            codeInput.Text = "";
            connectPanel.Visible = false;
            toLoginPanel();
        }

        /// <summary>
        /// Copies the typed username into the reset panel.
        /// </summary>
        private void resetpwBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";
            this.loginPanel.Visible = false;
            this.resetPanel.Visible = true;
            reset_codeInput.Text = "";
            reset_userInput.Text = userInput.Text;

        }
        /// <summary>
        /// Success moves to the new-password panel with the username from the reply, locked. The
        /// reply is assumed to be non-null.
        /// </summary>
        private void reset_checked(Dictionary<string, Object> data) {
            resetBtn.Enabled = true;
            if (data.ContainsKey("ok") && (bool)data["ok"]==true)
            {
                this.resetPanel.Visible = false;
                this.newpwPanel.Visible = true;
                newpwUserInput.Text = (String)data["username"];
                newpwUserInput.Enabled = false;
                newpwInput.Text = "";
            }
            if (data.ContainsKey("msg"))
            {
                
                infoLabel.Text = (String)data["msg"];
            }
        }
        /// <summary>
        /// Same flow as codesended, but for the reset panel's button and countdown.
        /// </summary>
        private void reset_codesended(Dictionary<string, Object> data)
        {
            if (data != null)
            {
                if ((bool)data["ok"])
                {
                    this.reset_sendcode_time_count = 60;
                    if (data.ContainsKey("msg"))
                    {
                        infoLabel.Text = (String)data["msg"];
                    }
                }
                else
                {
                    if (data.ContainsKey("msg"))
                    {
                        infoLabel.Text = (String)data["msg"];
                        this.reset_sendcodeBtn.Enabled = true;
                    }
                }
            }
        }
        /// <summary>
        /// Checks the reset code. reset_checked decides whether the new-password panel opens.
        /// </summary>
        private void resetBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "resetPassword";
            args["username"] = reset_userInput.Text;
            args["code"] = reset_codeInput.Text;
            resetBtn.Enabled = false;
            Common.apiProcess(args, reset_checked);
        }

        /// <summary>
        /// Focus moves to the code field while the request is in flight.
        /// </summary>
        private void reset_sendcodeBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "reset_sendcode";
            args["username"] = reset_userInput.Text;
            reset_sendcodeBtn.Enabled = false;
            reset_codeInput.Focus();
            Common.apiProcess(args, reset_codesended);
        }

        /// <summary>
        /// Sends the new password for the locked username.
        /// </summary>
        private void setnewpwBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "setNewPassword";
            args["username"] = newpwUserInput.Text;
            args["newPassword"] = newpwInput.Text;
            setnewpwBtn.Enabled = false;
            Common.apiProcess(args, newpw_seted);
        }
        /// <summary>
        /// On success, returns to login with the username filled in and focus on the empty password
        /// field.
        /// </summary>
        private void newpw_seted(Dictionary<string, Object> data)
        {
            setnewpwBtn.Enabled = true;
            if (data.ContainsKey("ok") && (bool)data["ok"] == true)
            {
                this.newpwPanel.Visible = false;
                toLoginPanel();
                this.userInput.Text = (String)data["username"];
                this.passwordInput.Text = "";
                this.passwordInput.Focus();

            }
            if (data.ContainsKey("msg"))
            {

                infoLabel.Text = (String)data["msg"];
            }
        }

        /// <summary>
        /// Binds the key entered in setu2fInput to the locked username.
        /// </summary>
        private void setu2fBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "setu2f";
            args["username"] = setu2fuserInput.Text;
            args["newu2f"] = setu2fInput.Text;
            setu2fBtn.Enabled = false;
            Common.apiProcess(args, u2f_seted);
        }
        /// <summary>
        /// On success, returns to login with focus on the emptied key field.
        /// </summary>
        private void u2f_seted(Dictionary<string, Object> data)
        {
            setu2fBtn.Enabled = true;
            if (data.ContainsKey("ok") && (bool)data["ok"] == true)
            {
                this.setu2fPanel.Visible = false;
                toLoginPanel();
                this.userInput.Text = (String)data["username"];
                this.secretkeyInput.Text = "";
                this.secretkeyInput.Focus();

            }
            if (data.ContainsKey("msg"))
            {
                infoLabel.Text = (String)data["msg"];
            }
        }
        /// <summary>
        /// Sends the code from the authenticator app to confirm the two-step binding.
        /// </summary>
        private void settotpBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "settotp";
            args["username"] = settotpUserInput.Text;
            args["totp"] = settotpCodeInput.Text;
            settotpBtn.Enabled = false;
            Common.apiProcess(args, totp_seted);
        }
        /// <summary>
        /// On success, returns to login with focus on the emptied two-step code field.
        /// </summary>
        private void totp_seted(Dictionary<string, Object> data)
        {
            settotpBtn.Enabled = true;
            if (data.ContainsKey("ok") && (bool)data["ok"] == true)
            {
                this.settotpPanel.Visible = false;
                toLoginPanel();
                this.userInput.Text = (String)data["username"];
                this.secondcodeInput.Text = "";
                this.secondcodeInput.Focus();

            }
            if (data.ContainsKey("msg"))
            {
                infoLabel.Text = (String)data["msg"];
            }
        }

        /// <summary>
        /// Toggles the tunnel. Connecting copies the checkbox into autostart; disconnecting turns
        /// autostart off.
        /// </summary>
        private void connectBtn_Click(object sender, EventArgs e)
        {
            if (this.TunConnected == false)
            {
                this.autostart = this.autostartBtn.Checked;
                connect();
            }
            else
            {
                this.autostart = false;
                disconnect();
            }
        }
        /// <summary>
        /// Expects "pop", "ipinfo", "dhcp", "tkey", "sessionid", "nonce", "routes", "rkey",
        /// "disableroutes" and "dkey" whenever "session" is present. The button is enabled first
        /// and disabled again only on success, where connect_cb later enables it.
        /// </summary>
        private void connectSessionInited(Dictionary<string, Object> data) {
            connectBtn.Enabled = true;
            if (data.ContainsKey("ok") && (bool)data["ok"] == true && data.ContainsKey("session"))
            {
                connectBtn.Enabled = false;
                // data["pop"] must hold all three of CTN, CUN and CMN, or the lookups throw.
                Dictionary<String, Object> replyPop = (Dictionary<String, Object>)data["pop"];
                this.pop["CTN"] = (String)replyPop["CTN"];
                this.pop["CUN"] = (String)replyPop["CUN"];
                this.pop["CMN"] = (String)replyPop["CMN"];
                Dictionary<String, Object> ipinfo = (Dictionary<String, Object>)data["ipinfo"];
                // ipinfo["ISP"] selects the main server. For example "CUN" uses pop["CUN"] and
                // adds CTN and CMN as extra server routes. An ISP outside the three keys falls
                // back to CTN and adds all three.
                if (this.pop.ContainsKey((String)ipinfo["ISP"])) {
                    this.cTap.setServer((String)this.pop[(String)ipinfo["ISP"]]);
                } else {
                    this.cTap.setServer((String)this.pop["CTN"]);
                }
                // add server route
                if (this.pop.ContainsKey("CTN") && (!((String)ipinfo["ISP"]).Equals("CTN"))) {
                    this.cTap.addServer((String)this.pop["CTN"]);
                }
                if (this.pop.ContainsKey("CUN") && (!((String)ipinfo["ISP"]).Equals("CUN"))) {
                    this.cTap.addServer((String)this.pop["CUN"]);
                }
                if (this.pop.ContainsKey("CMN") && (!((String)ipinfo["ISP"]).Equals("CMN"))) {
                    this.cTap.addServer((String)this.pop["CMN"]);
                }

                // The relay is chosen by the same ISP key and falls back to relay["CTN"].
                if (data.ContainsKey("relay"))
                {
                    Dictionary<String, Object> relay = (Dictionary<String, Object>)data["relay"];
                    if (relay.ContainsKey((String)ipinfo["ISP"])) {
                        this.cTap.setRelayServer((String)relay[(String)ipinfo["ISP"]]);
                    } else {
                        this.cTap.setRelayServer((String)relay["CTN"]);
                    }
                }

                Dictionary<String, Object> dhcp = (Dictionary<String, Object>)data["dhcp"];
                String key = (String)data["tkey"];
                UInt64 sessionId = 0;
                // A tkey longer than 120 characters means both tkey and sessionid are
                // RSA-decrypted. A shorter tkey is base64-decoded to ASCII, and sessionid is
                // parsed as plain text. UInt64.Parse throws on non-numeric text.
                if (key.Length > 120) {
                    sessionId = UInt64.Parse(Common.rsaDecrypt((String)data["sessionid"]));
                    key = Common.rsaDecrypt(key);
                } else {
                    sessionId = UInt64.Parse((String)data["sessionid"]);
                    key = Encoding.ASCII.GetString(Convert.FromBase64String(key));
                }
                String nonce = (String)data["nonce"];
                // Route lists are flattened to comma-joined strings for the tap.
                String routes = String.Join(",", ((List<Object>)data["routes"]).ToArray());
                String droutes = String.Join(",", ((List<Object>)data["disableroutes"]).ToArray());
                this.cTap.setRoutes(routes, (String)data["rkey"], droutes, (String)data["dkey"]);
                string dns = "";
                if (data.ContainsKey("dns"))
                {
                    dns = (String)data["dns"];
                }
                // Without "exclude_routes", null is passed to the tap.
                if (data.ContainsKey("exclude_routes")) {
                    this.cTap.addExcludeRoutes(String.Join(",", ((List<Object>)data["exclude_routes"]).ToArray()));
                } else {
                    this.cTap.addExcludeRoutes(null);
                }

                // Used when the reply names no cipher.
                String algorithm = "chacha20";
                if (data.ContainsKey("algorithm")) {
                    algorithm = (String)data["algorithm"];
                }
                this.cTap.initConnection(Common.username(), (String)data["session"], sessionId, (string)dhcp["ip"], (string)dhcp["gateway"], (string)dhcp["cidr"], dns, key, nonce, algorithm);


                // Set before connectAction, so TunConnected is already true while the tap is
                // bringing the link up; connect_cb clears it if that fails.
                this.TunConnected = true;
                this.cTap.connectAction(connect_cb);
            }
            else if (!data.ContainsKey("msg"))
            {
                connect_cb(-4);
            }
            if (data.ContainsKey("msg"))
            {
                infoLabel.Text = (String)data["msg"];
                // A match anywhere, the start included, clears the stored secret and sends the
                // user back to sign-in.
                if (((String)data["msg"]).IndexOf("登录") >= 0 || ((String)data["msg"]).IndexOf("login again") >= 0)
                {
                    Common.setSecret("", true);
                    secondcodeInput.Text = "";
                    secretkeyInput.Text = "";                    
                    passwordInput.Text = "";
                    codeInput.Text = "";
                    connectPanel.Visible = false;
                    toLoginPanel();
                }
            }
        }

        /// <summary>
        /// Ignored while already connected. The reply is handled by connectSessionInited.
        /// </summary>
        private void connect()
        {
            infoLabel.Text = "";
            if (this.TunConnected == false)
            {
                Common.initHttpClient();
                // Pushes last 30 s ahead; the next 3-second pass in timer_Tick overwrites it with
                // the current time.
                last = DateTime.Now.AddSeconds(30);
                Dictionary<string, Object> args = new Dictionary<string, Object>();

                args["action"] = "initConnectSession";
                args["udid"] = Common.udid();
                args["username"] = Common.username();
                args["secret"] = Common.secret();
                args["token"] = this.connectToken;
                // The client's public key goes along with the request, and the long tkey form in
                // the reply is decoded with Common.rsaDecrypt.
                args["mtls"] = Common.rsaPublicKey();
                connectBtn.Enabled = false;
                this.connect_start_time = DateTime.Now;
                Common.apiProcess(args, connectSessionInited);
                
            }
        }
        private void connect_cb(int ret) {
            if (ret == 0)
            {
                System.TimeSpan t = DateTime.Now.Subtract(this.connect_start_time);
                long ms = Math.Max(0, (long)t.TotalMilliseconds);
                String uid = Common.username();
                int atIdx = uid.IndexOf("@");
                if (atIdx > 0)
                {
                    uid = uid.Substring(atIdx + 1);
                }
                Common.postConnectLog(uid, "CTN", ms.ToString(), (ret == 0));
            }

            if (ret == 0)
            {
                connectBtn.BackColor = ColorTranslator.FromHtml("#FF9900");
                connectBtn.Text = isEN ?"Disconnect":"断开连接";
                connectBtn.Enabled = true;
                notifyIcon.Text = isEN?"Connected To CloudNetwork":"已接入云网络";
                if (Common.isWindows10)
                {
                    notifyIcon.Icon = Common.GetIconFromEmbeddedResource("icon-white",Common.Win10DarkTaskbar()?Color.White:Color.Black);
                    notifyIcon.BalloonTipText = notifyIcon.Text;
                    notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                    notifyIcon.ShowBalloonTip(2000);
                }
                else
                {
                    notifyIcon.Icon = Common.GetIconFromEmbeddedResource("icon");
                }
                // Starts the 2-second auto-hide and the 9-second adapter check in timer_Tick.
                this.autohide = 2;
                this.donetworkCheck = 9;
            } else
            {
                // Known failure codes queue a message and a disconnect for timer_Tick. Any other
                // nonzero code only enables the button again, with no message.
                this.TunConnected = false;
                if (ret == -1)
                {
                    beMsg = isEN ? "Virtual network card is missing, Please reinstall CloudConnect": "缺少虚拟网卡，请重新安装程序";
                    this.doDisconnect = true;                    
                }
                else if (ret == -2) {
                    beMsg = isEN ? "System Error": "操作系统错误";
                    this.doDisconnect = true;
                }
                else if (ret == -3)
                {
                    beMsg = isEN?"Virtual network card setup failed, Please reconnect": "虚拟网卡设置失败，请重新连接";
                    this.doDisconnect = true;                    
                }
                else if (ret == -4)
                {
                    beMsg = isEN ? "Connection initialization failed": "连接初始化失败";
                    this.doDisconnect = true;
                }
                else if (ret == -5)
                {
                    beMsg = isEN?"CloudConnect Helper Not Started": "CloudConnect Helper 服务未启动";
                    doDisconnect = true;
                }
                else if (ret == 10016)
                {
                    beMsg = isEN ? "Unable To Connect Server" : "无法连接服务器";
                    doDisconnect = true;
                }
                else
                {
                    this.connectBtn.Enabled = true;
                }
            } 
        }

        /// <summary>
        /// Resets the UI to the disconnected state, and tells the tap to disconnect only if it was
        /// connected. The previous TunConnected value is saved first, because the balloon and the
        /// teardown depend on it. During the second phase of a reconnect (doReconnect 1) no balloon
        /// is shown. Exceptions from the tap are swallowed, so the state is always reset.
        /// </summary>
        private void disconnect()
        {
            this.autohide = 0;
            this.autostart = false;
            this.donetworkCheck = 0;
            bool isTunConnected = this.TunConnected;
            connectBtn.Enabled = true;
            connectBtn.BackColor = ColorTranslator.FromHtml("#007bff");
            connectBtn.Text = isEN? "Connect To CloudNetwork":"接入云网络";
            notifyIcon.Text = isEN ? "Disconnected":"连接已断开";
            if (Common.isWindows10)
            {
                notifyIcon.Icon = Common.GetIconFromEmbeddedResource("icon-white",System.Drawing.Color.Gray);
                if (isTunConnected && this.doReconnect != 1)
                {
                    notifyIcon.BalloonTipText = this.doReconnect == 2 ? (isEN ? "Reconnecting to CloudNetwork" : "正在重新连接云网络"): notifyIcon.Text;
                    notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                    notifyIcon.ShowBalloonTip(3000);
                }
            }
            else
            {
                notifyIcon.Icon = Common.GetIconFromEmbeddedResource("icon-gray");
            }
            try
            {
                if (isTunConnected) {
                    cTap.disconnectAction();
                }
            }
            catch
            {
            }
            this.TunConnected = false;
            if (!this.onExit)
            {
                connectBtn.Enabled = true;
            }
        }
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Registers or removes boot-time start using the executable name with ".vshost" removed,
        /// and mirrors the choice in the "autorun" registry value that CC_Load reads.
        /// </summary>
        private void autostartBtn_CheckedChanged(object sender, EventArgs e)
        {
            Common.BootAutomaticallyStart(this.autostartBtn.Checked, "CloudConnect",AppDomain.CurrentDomain.FriendlyName.Replace(".vshost", ""), Directory.GetCurrentDirectory());
            if (this.autostartBtn.Checked== true)
            {
                Common.WTRegedit("autorun","true");
            }
            else
            {
                Common.WTRegedit("autorun", "false");
            }
        }

        /// <summary>
        /// Each Back button hides its own panel and returns to login through toLoginPanel.
        /// </summary>
        private void backBtn1_Click(object sender, EventArgs e)
        {
            this.resetPanel.Visible = false;
            toLoginPanel();
        }

        private void backBtn2_Click(object sender, EventArgs e)
        {
            this.newpwPanel.Visible = false;
            toLoginPanel();
        }

        private void backBtn3_Click(object sender, EventArgs e)
        {
            this.setu2fPanel.Visible = false;
            toLoginPanel();
        }

        private void backBtn4_Click(object sender, EventArgs e)
        {
            this.settotpPanel.Visible = false;
            toLoginPanel();
        }

        private void backBtn5_Click(object sender, EventArgs e)
        {
            this.signupPanel.Visible = false;
            toLoginPanel();
        }


        /// <summary>
        /// Opens sign-up step one with focus on the service-domain field.
        /// </summary>
        private void signupBtn_Click(object sender, EventArgs e)
        {
            this.signupPanel.Visible = true;
            signup_groupInput.Focus();
            this.loginPanel.Visible = false;
        }
        /// <summary>
        /// Same flow as codesended, but for the sign-up button and countdown.
        /// </summary>
        private void signup_codesended(Dictionary<string, Object> data)
        {
            if (data != null)
            {
                if ((bool)data["ok"])
                {
                    this.signup_sendcode_time_count = 60;
                    if (data.ContainsKey("msg"))
                    {
                        infoLabel.Text = (String)data["msg"];
                    }
                }
                else
                {
                    if (data.ContainsKey("msg"))
                    {
                        infoLabel.Text = (String)data["msg"];
                        this.signup_sendcodeBtn.Enabled = true;
                    }
                }
            }
        }
        /// <summary>
        /// Sends the group name and phone number together; the code arrives by SMS.
        /// </summary>
        private void signup_sendcodeBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "signup_sendcode";
            args["groupname"] = signup_groupInput.Text;
            args["phone"] = signup_phoneInput.Text;
            signup_sendcodeBtn.Enabled = false;
            signup_codeInput.Focus();
            Common.apiProcess(args, signup_codesended);
        }

        /// <summary>
        /// On success, moves to step two with the username from the server locked in place.
        /// </summary>
        private void nextSignup(Dictionary<string, Object> data)
        {
            signup_nextBtn.Enabled = true;
            if (data.ContainsKey("ok") && (bool)data["ok"] == true)
            {



                this.signupPanel.Visible = false;
                this.signupPanel2.Visible = true;
                signup_userInput.Enabled = false;
                signup_userInput.Text = (String)data["username"];
                signup_nameInput.Focus();

            }
            if (data.ContainsKey("msg"))
            {
                infoLabel.Text = (String)data["msg"];
            }
        }

        /// <summary>
        /// The server checks group, phone and code together before step two opens.
        /// </summary>
        private void signup_nextBtn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "signup_checkcode";
            args["groupname"] = signup_groupInput.Text;
            args["phone"] = signup_phoneInput.Text;
            args["code"] = signup_codeInput.Text;            
            signup_nextBtn.Enabled = false;
            Common.apiProcess(args, nextSignup);
        }
        /// <summary>
        /// On success, clears the saved authenticator and hides every factor field, so the new
        /// account's first login asks only for a password.
        /// </summary>
        private void signuped(Dictionary<string, Object> data)
        {
            signup_Btn.Enabled = true;
            if (data != null)
            {
                if ((bool)data["ok"] == true)
                {
                    userInput.Text = (String)data["username"];
                    Common.WTRegedit("authenticator", "");
                    this.swapAuthenticator("");

                    this.signupPanel2.Visible = false;

                    toLoginPanel();

                }
                if (data.ContainsKey("msg"))
                {
                    infoLabel.Text = (String)data["msg"];
                }
            }
        }

        /// <summary>
        /// Creates the account from step two's fields.
        /// </summary>
        private void signup_Btn_Click(object sender, EventArgs e)
        {
            infoLabel.Text = "";

            Dictionary<string, Object> args = new Dictionary<string, Object>();

            args["action"] = "signup";
            args["username"] = signup_userInput.Text;
            args["nickname"] = signup_nameInput.Text;
            args["comment"] = signup_commentInput.Text;
            args["password"] = signup_passwordInput.Text;
            signup_Btn.Enabled = false;
            Common.apiProcess(args, signuped);
        }

        /// <summary>
        /// Returns to step one with its fields kept.
        /// </summary>
        private void backBtn6_Click(object sender, EventArgs e)
        {
            this.signupPanel.Visible = true;
            this.signupPanel2.Visible = false;
        }
        private void copyrightLabel_Click(object sender, EventArgs e)
        {
            // Opens the vendor site in the default handler for web addresses.
            System.Diagnostics.Process.Start("https://www.talvetia.example");
        }


        /// <summary>
        /// A visible but minimized window is restored. A visible window is hidden when connected;
        /// otherwise it toggles between minimized and normal. A hidden window is shown and
        /// activated.
        /// </summary>
        private void notifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (this.Visible && this.WindowState == FormWindowState.Minimized)
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            } else if (this.Visible)
            {
                if (this.TunConnected)
                {
                    this.Hide();
                } else if (this.WindowState== FormWindowState.Normal)
                {
                    this.WindowState = FormWindowState.Minimized;
                }else
                {
                    this.WindowState = FormWindowState.Normal;
                    this.Activate();
                }                
            } else {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            }
        }

        /// <summary>
        /// Every close path tears the tunnel down first.
        /// </summary>
        private void CloudConnect_FormClosing(object sender, FormClosingEventArgs e)
        {
            disconnect();
        }
    }
}
