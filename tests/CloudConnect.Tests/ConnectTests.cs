/*
 * Runs connect end to end: sign in as grace@corp, click connect and wait for Disconnect. Each test
 * then checks the route strings from Routes(), the tray text, the tunnel server's console log or
 * ClientTap's network check. Several tests compare the whole route list before and after to show
 * nothing is left behind. Others skip the window: they call its handlers by name, post to the API
 * with Post, or build a ClientTap by hand. TunnelsDownTests builds its base with true and expects
 * no tunnel server to be reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace IxneVio.Tests
{
    /// <summary>
    /// Connecting, disconnecting and a network change, through the window, ClientTap, the native
    /// stand-in and the tunnel servers, then their error paths and route bookkeeping.
    /// </summary>
    public class ConnectTests : TestBase
    {
        /// <summary>
        /// An entry point in the native library loaded as iphlpapi, used to change the default
        /// gateway that GetGatewayFromRouteTable reports.
        /// </summary>
        [DllImport("iphlpapi")]
        private static extern void stub_set_default_gateway(String gateway);

        private static String Gateway
        {
            get { return iphlpapi.GetGatewayFromRouteTable(); }
        }

        private App SignedIn()
        {
            App app = Start();
            SignIn(app, "grace@corp", "Passw0rd!");
            app.WaitShown("connectPanel");
            return app;
        }

        private static void Connect(App app)
        {
            app.Click("connectBtn");
            Ui.Until(() => app.Text("connectBtn") == "Disconnect", "the connect", 30);
        }

        private static int Tunnels()
        {
            // Counts the connected lines the tunnel server logs, one for each accepted hello, so
            // one reconnect takes the count to 2.
            return Regex.Matches(ConsoleText(), @"grace@corp connected").Count;
        }

        [Fact]
        public void ConnectSetsUpAdapterRoutesAndTunnel()
        {
            App app = SignedIn();
            Connect(app);
            List<String> routes = Routes();
            Assert.Contains("127.0.0.1/255.255.255.255 via " + Gateway + " if 11", routes);
            Assert.Contains("172.20.9.0/255.255.255.0 via " + Gateway + " if 11", routes);
            Assert.Contains("10.8.0.0/255.255.0.0 via 10.8.0.1 if 23", routes);
            Assert.Contains("172.20.0.0/255.255.0.0 via 10.8.0.1 if 23", routes);
            Assert.DoesNotContain("0.0.0.0/0.0.0.0 via 10.8.0.1 if 23", routes);
            Assert.Equal("Connected To CloudNetwork", Ui.Run(() => app.Get<NotifyIcon>("notifyIcon").Text));
            // The tunnel server logs this phrase only when it answers an ICMP echo request
            // addressed to its gateway, so this proves a packet went through the tunnel.
            Ui.Until(() => ConsoleText().Contains("ICMP echo request answered"), "the echo through the tunnel");
            Ui.Until(() => !app.Form.Visible, "the window to hide");
            Assert.True(app.Get<ClientTap>("cTap").checkNetworkOK());
        }

        [Fact]
        public void DisconnectRestoresRoutesAndAdapter()
        {
            // The routes are read before sign-in, so the comparison after disconnect covers
            // everything the connect added.
            List<String> before = Routes();
            App app = SignedIn();
            Connect(app);
            app.Click("connectBtn");
            Assert.Equal("Connect To CloudNetwork", app.Text("connectBtn"));
            Assert.Equal("Disconnected", Ui.Run(() => app.Get<NotifyIcon>("notifyIcon").Text));
            Assert.Equal(before, Routes());
            Assert.False(app.Get<ClientTap>("cTap").checkNetworkOK());
            Ui.Until(() => ConsoleText().Contains("tunnel closed"), "the tunnel to close");
            // Connecting again shows that the disconnect left the App able to reconnect.
            Connect(app);
        }

        [Fact]
        public void ServerEventsReconnectOrDisconnectWithMessage()
        {
            App app = SignedIn();
            Connect(app);
            // SendEvent returns the number of open tunnels that got the code, so 1 shows that
            // exactly one tunnel is live. This code must bring a second connected line, meaning a
            // reconnect. The next code must end the connection, show its message and bring the
            // window back.
            Assert.Equal(1, Server.SendEvent(10013));
            Ui.Until(() => Tunnels() == 2 && app.Text("connectBtn") == "Disconnect", "the reconnect", 30);
            Server.SendEvent(11013);
            app.WaitText("infoLabel", "Service Domain has been disabled");
            Assert.Equal("Connect To CloudNetwork", app.Text("connectBtn"));
            Assert.True(Ui.Run(() => app.Form.Visible));
        }

        [Fact]
        public void ServerRoutesFollowNewDefaultGateway()
        {
            App app = SignedIn();
            Connect(app);
            String old = Gateway;
            String next = old == "10.0.2.3" ? "10.0.2.2" : "10.0.2.3";
            stub_set_default_gateway(next);
            app.Form.NetworkChangedCallback(null, EventArgs.Empty);
            Assert.Contains("127.0.0.1/255.255.255.255 via " + next + " if 11", Routes());
            Assert.DoesNotContain("127.0.0.1/255.255.255.255 via " + old + " if 11", Routes());
            app.Click("connectBtn");
            Assert.DoesNotContain(Routes(), r => r.StartsWith("127.0.0.1/"));
        }

        [Fact]
        public void MissingAdapterShowsMessageAndLeavesNothing()
        {
            List<String> before = Routes();
            App app = SignedIn();
            // With STUB_NO_TAP set, connect must fail with the missing-adapter message. The
            // variable is cleared in finally so it cannot affect later tests.
            Environment.SetEnvironmentVariable("STUB_NO_TAP", "1");
            try
            {
                app.Click("connectBtn");
                app.WaitText("infoLabel", "Virtual network card is missing, Please reinstall CloudConnect");
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_NO_TAP", null);
            }
            Assert.Equal(before, Routes());
            Assert.True(Ui.Run(() => app.Get<Button>("connectBtn").Enabled));
            // Setting an interface built for index 99 must throw ExternalException.
            Assert.Throws<ExternalException>(() => iphlpapi.SetInterface(iphlpapi.InitInterface(99)));
        }

        [Fact]
        public void DeadTunnelIsDroppedByStreamCheck()
        {
            List<String> before = Routes();
            App app = SignedIn();
            Connect(app);
            // Stop closes every open tunnel's client socket. The App must notice this, drop the
            // connection, undo its routes and show Disconnected.
            Server.Stop();
            app.WaitText("infoLabel", "Disconnected");
            Assert.False(app.Get<bool>("TunConnected"));
            Assert.Equal(before, Routes());
        }

        [Fact]
        public void RevokedSecretEndsConnectionAtCheck()
        {
            App app = SignedIn();
            Connect(app);
            // These posts run the password reset for grace@corp the way the window would.
            // checkConnection is then called directly and must report the login as expired.
            Post("reset_sendcode", "username", "grace@corp");
            Post("resetPassword", "username", "grace@corp", "code", Sms());
            Post("setNewPassword", "username", "grace@corp", "newPassword", "Other-1");
            app.Call("checkConnection");
            app.WaitText("infoLabel", "Login expired, please login again");
            Assert.Equal("Connect To CloudNetwork", app.Text("connectBtn"));
        }

        [Fact]
        public void RefusalStartingWithLoginGoesBackToSignIn()
        {
            App app = SignedIn();
            // connectSessionInited is given a refusal with this message directly. It must send the
            // App back to the login panel and clear the secret.
            app.Call("connectSessionInited", new Dictionary<String, Object> { { "ok", false }, { "msg", "登录已失效，请重新登录" } });
            Assert.True(app.Shown("loginPanel"));
            Assert.False(app.Shown("connectPanel"));
            Assert.Equal("", Common.secret());
        }

        [Fact]
        public void RouteThatWasThereBeforeStaysAfterDisconnect()
        {
            uint dest = iphlpapi.IPAddressToNumber("172.20.9.0"), mask = iphlpapi.IPAddressToNumber("255.255.255.0");
            uint hop = iphlpapi.IPAddressToNumber(Gateway);
            // A route the same as one connect adds is created first; createIpForwardEntry must
            // return 0. After disconnect that route must still exist, and the finally removes it.
            Assert.Equal(0, iphlpapi.createIpForwardEntry(dest, mask, hop, 11, 25));
            try
            {
                App app = SignedIn();
                Connect(app);
                app.Click("connectBtn");
                Assert.Contains("172.20.9.0/255.255.255.0 via " + Gateway + " if 11", Routes());
            }
            finally
            {
                iphlpapi.deleteIpForwardEntry(dest, mask, hop, 11);
            }
        }

        [Fact]
        public void HandshakeWithWrongKeyIsRefused()
        {
            App app = SignedIn();
            Dictionary<String, Object> reply = Post("initConnectSession", "udid", Common.udid(), "username", "grace@corp",
                "secret", Common.secret(), "token", app.Get<String>("connectToken"));
            ClientTap tap = new ClientTap();
            tap.setServer((String)((Dictionary<String, Object>)reply["pop"])["CUN"]);
            // The connection is built from a fresh initConnectSession reply, but with a key of 32
            // k characters. The tunnel server decrypts the hello with the session's own key, so
            // the hello cannot match and the server closes. connectAction must then give -4 and
            // add no routes.
            tap.initConnection("grace@corp", (String)reply["session"], UInt64.Parse((String)reply["sessionid"]), "10.8.0.2", "10.8.0.1", "24", "",
                new String('k', 32), (String)reply["nonce"], "chacha20");
            List<String> before = Routes();
            int result = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            // connectAction reports through a callback, so the test waits up to 15 seconds on an
            // event for the result.
            tap.connectAction(r => { result = r; done.Set(); });
            Assert.True(done.WaitOne(15000));
            Assert.Equal(-4, result);
            Assert.Equal(before, Routes());
            Assert.Contains("hello refused", ConsoleText());
        }

        /// <summary>
        /// Posts the action and the name/value pairs to the API as one JSON object, then reads the
        /// reply with Common.parseReply. pairs must have an even count, since an odd one fails at
        /// pairs[i + 1].
        /// </summary>
        private Dictionary<String, Object> Post(String action, params String[] pairs)
        {
            Dictionary<String, Object> args = new Dictionary<String, Object> { { "action", action } };
            for (int i = 0; i < pairs.Length; i += 2)
            {
                args[pairs[i]] = pairs[i + 1];
            }
            using (HttpClient http = new HttpClient())
            {
                HttpResponseMessage response = http.PostAsync(Server.Address, new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8)).Result;
                return Common.parseReply(response.Content.ReadAsStringAsync().Result);
            }
        }
    }

    public class TunnelsDownTests : TestBase
    {
        public TunnelsDownTests() : base(true)
        {
        }

        [Fact]
        public void NoReachableServerShowsMessageAndLeavesNothing()
        {
            List<String> before = Routes();
            App app = Start();
            SignIn(app, "grace@corp", "Passw0rd!");
            app.WaitShown("connectPanel");
            app.Click("connectBtn");
            // With no tunnel server reachable, connect must show Unable To Connect Server, leave
            // the routes as they were and report no network.
            app.WaitText("infoLabel", "Unable To Connect Server");
            Assert.Equal(before, Routes());
            Assert.False(app.Get<bool>("TunConnected"));
            Assert.False(app.Get<ClientTap>("cTap").checkNetworkOK());
        }
    }
}
