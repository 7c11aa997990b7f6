// Stand-in for the service's HTTP JSON API, which can't be had here: a small working replacement
// on loopback. Accounts come from a data file; passwords, SMS codes, TOTP codes (RFC 6238) and
// hardware keys are really checked. SMS texts and TOTP secrets are printed on the console, since
// there is no SMS gateway. The tunnel servers it hands out are in TunnelServer.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OtpNet;
using QRCoder;

namespace StubServer
{
    public class ApiServer
    {
        private const String Expired = "Login expired, please login again";
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly object sync = new object();
        private readonly Random random = new Random();
        private readonly Dictionary<String, String> codes = new Dictionary<String, String>();
        private readonly Dictionary<String, String> pending = new Dictionary<String, String>();
        private readonly Dictionary<String, String> newTotp = new Dictionary<String, String>();
        private readonly Dictionary<String, String> qrcodes = new Dictionary<String, String>();
        private readonly Dictionary<String, String> tokens = new Dictionary<String, String>();
        private readonly Dictionary<String, String[]> secrets = new Dictionary<String, String[]>();
        private readonly Dictionary<String, String> signups = new Dictionary<String, String>();
        private readonly HashSet<String> usedKeys = new HashSet<String>();
        private readonly List<TunnelServer> tunnels = new List<TunnelServer>();

        public String Address { get; private set; }

        /// <summary>
        /// With this set, the handed-out tunnel servers point at ports nothing listens on.
        /// </summary>
        public bool TunnelsDown { get; set; }

        public ApiServer(String dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
        }

        public void Start(int port)
        {
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            foreach (String name in new[] { "CTN", "CUN", "CMN", "relay" })
            {
                tunnels.Add(new TunnelServer(name, (String)data["network"]["dhcp"]["gateway"]));
            }
            foreach (JObject account in data["accounts"].Where(a => (String)a["totp"] != null))
            {
                Console.WriteLine("[api] TOTP secret of {0}: {1}", account["username"], account["totp"]);
            }
            listener.BeginGetContext(onRequest, null);
            Console.WriteLine("[api] listening on {0}", Address);
        }

        public void Stop()
        {
            listener.Close();
            tunnels.ForEach(t => t.Stop());
        }

        /// <summary>
        /// Sends an event code to every connected tunnel; returns how many got it.
        /// </summary>
        public int SendEvent(int code)
        {
            return tunnels.Sum(t => t.SendEvent(code));
        }

        private void onRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(onRequest, null);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                return;
            }
            try
            {
                handle(context);
            }
            catch (Exception e)
            {
                Console.WriteLine("[api] error: {0}", e.Message);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        private void handle(HttpListenerContext context)
        {
            String path = context.Request.Url.AbsolutePath.Trim('/');
            byte[] body;
            if (path == "aaa")
            {
                String uri;
                lock (sync)
                {
                    qrcodes.TryGetValue(context.Request.QueryString["qrcode"] ?? "", out uri);
                }
                if (uri == null)
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                body = new PngByteQRCode(new QRCodeGenerator().CreateQrCode(uri, QRCodeGenerator.ECCLevel.M)).GetGraphic(4);
                context.Response.ContentType = "image/png";
                context.Response.KeepAlive = false;
            }
            else if (path == "_event")
            {
                int code = int.Parse(context.Request.QueryString["code"]);
                int sent = SendEvent(code);
                Console.WriteLine("[api] event {0} sent to {1} tunnel(s)", code, sent);
                body = reply(new JObject { { "ok", sent > 0 }, { "sent", sent } });
            }
            else if (path.StartsWith("download"))
            {
                body = Encoding.UTF8.GetBytes("CloudConnect " + data["version"] + " (stand-in download)\n");
            }
            else
            {
                JObject args = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                JObject answer;
                lock (sync)
                {
                    answer = process(args);
                }
                Console.WriteLine("[api] {0} {1} -> {2}", args["action"], args["username"] ?? args["phone"] ?? "", answer.ToString(Formatting.None));
                body = reply(answer);
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static byte[] reply(JObject answer)
        {
            return Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
        }

        private static JObject fail(String msg)
        {
            return new JObject { { "ok", false }, { "msg", msg } };
        }

        private JObject account(JObject args)
        {
            String username = (String)args["username"] ?? "";
            return data["accounts"].Cast<JObject>().FirstOrDefault(a => (String)a["username"] == username);
        }

        private JObject process(JObject args)
        {
            String action = (String)args["action"] ?? "";
            String username = (String)args["username"] ?? "";
            JObject acct = account(args);
            switch (action)
            {
                case "checkVersion":
                    return newer((String)data["version"], (String)args["version"] ?? "")
                        ? new JObject { { "ok", true }, { "version", data["version"] }, { "url", Address.TrimEnd('/') + data["download"] } }
                        : new JObject { { "ok", true } };
                case "login":
                    return login(args, acct);
                case "sendcode":
                case "reset_sendcode":
                    if (acct == null)
                    {
                        return fail("No such user");
                    }
                    sendCode(action + ":" + username, (String)acct["phone"]);
                    return new JObject { { "ok", true }, { "msg", "Code sent" } };
                case "resetPassword":
                    if (acct == null || !checkCode("reset_sendcode:" + username, (String)args["code"]))
                    {
                        return fail("Wrong verification code");
                    }
                    pending[username] = "password";
                    return new JObject { { "ok", true }, { "username", username }, { "msg", "Set a new password" } };
                case "setNewPassword":
                    return setNewPassword(args, acct);
                case "settotp":
                    String secret;
                    if (acct == null || !newTotp.TryGetValue(username, out secret) || !totpValid(secret, (String)args["totp"]))
                    {
                        return fail("Wrong 2-step verification code");
                    }
                    acct["totp"] = secret;
                    return bound(acct, "totp");
                case "setu2f":
                    String key = (String)args["newu2f"] ?? "";
                    if (acct == null || !pending.ContainsKey(username) || pending[username] != "u2f" || !keyFormat(key) || !usedKeys.Add(key))
                    {
                        return fail("Invalid key");
                    }
                    acct["u2f"] = key.Substring(0, 12);
                    return bound(acct, "u2f");
                case "signup_sendcode":
                    if (!data["groups"].Values<String>().Contains((String)args["groupname"]) || String.IsNullOrEmpty((String)args["phone"]))
                    {
                        return fail("No such service domain or phone");
                    }
                    sendCode("signup:" + args["groupname"] + ":" + args["phone"], (String)args["phone"]);
                    return new JObject { { "ok", true }, { "msg", "Code sent" } };
                case "signup_checkcode":
                    return signupCheck(args);
                case "signup":
                    return signup(args);
                case "initConnectSession":
                    return initConnectSession(args, username);
                case "checkConnection":
                    return validSecret(args, username)
                        ? new JObject { { "ok", true }, { "userinfo", acct["info"] } }
                        : fail(Expired);
                case "connectLog":
                    return new JObject { { "ok", true } };
            }
            return fail("Unknown action");
        }

        private static bool newer(String server, String client)
        {
            Func<String, decimal[]> parts = v => v.Split('.').Select(p => decimal.TryParse(p, out decimal n) ? n : 0).ToArray();
            decimal[] s = parts(server), c = parts(client);
            return s[0] > c[0] || (s[0] == c[0] && s.Length > 1 && (c.Length < 2 || s[1] > c[1]));
        }

        private static String hash(JObject acct, String password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes((String)acct["salt"] + password));
                return String.Concat(h.Select(b => b.ToString("x2")));
            }
        }

        private String randomText(int bytes)
        {
            byte[] b = new byte[bytes];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(b);
            }
            return String.Concat(b.Select(x => x.ToString("x2")));
        }

        private void sendCode(String purpose, String phone)
        {
            String code = random.Next(100000, 1000000).ToString();
            codes[purpose] = code;
            Console.WriteLine("[sms] to {0}: your CloudConnect code is {1}", phone, code);
        }

        /// <summary>
        /// A code is good once.
        /// </summary>
        private bool checkCode(String purpose, String code)
        {
            String sent;
            if (String.IsNullOrEmpty(code) || !codes.TryGetValue(purpose, out sent) || sent != code)
            {
                return false;
            }
            codes.Remove(purpose);
            return true;
        }

        private static bool totpValid(String secret, String code)
        {
            long step;
            return !String.IsNullOrEmpty(code) && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out step, new VerificationWindow(1, 1));
        }

        /// <summary>
        /// A hardware key's one-time password: 32 to 48 modhex characters, the first 12 its
        /// public id.
        /// </summary>
        private static bool keyFormat(String key)
        {
            return Regex.IsMatch(key, "^[cbdefghijklnrtuv]{32,48}$");
        }

        private JObject login(JObject args, JObject acct)
        {
            String username = (String)args["username"] ?? "";
            if (!String.IsNullOrEmpty((String)args["secret"]))
            {
                return validSecret(args, username) ? success(acct, (String)args["secret"]) : fail(Expired);
            }
            if (acct == null || hash(acct, (String)args["password"] ?? "") != (String)acct["password"])
            {
                return fail("Wrong username or password");
            }
            String setup = (String)acct["setup"] ?? "";
            String auth = (String)acct["authenticator"] ?? "";
            if (setup == "password")
            {
                pending[username] = "password";
                return new JObject { { "ok", false }, { "code", "SET NEW PASSWORD" }, { "username", username }, { "authenticator", setup == "password" ? auth : setup }, { "msg", "Set a new password" } };
            }
            if (setup == "totp")
            {
                String secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
                String id = randomText(8);
                newTotp[username] = secret;
                qrcodes[id] = "otpauth://totp/CloudConnect:" + username + "?secret=" + secret + "&issuer=CloudConnect";
                Console.WriteLine("[api] new TOTP secret of {0}: {1}", username, secret);
                return new JObject { { "ok", false }, { "code", "SET NEW TOTP TOKEN" }, { "username", username }, { "authenticator", setup == "password" ? auth : setup }, { "qrcode", id }, { "msg", "Bind 2-step verification" } };
            }
            if (setup == "u2f")
            {
                pending[username] = "u2f";
                return new JObject { { "ok", false }, { "code", "SET NEW U2F TOKEN" }, { "username", username }, { "authenticator", setup == "password" ? auth : setup }, { "msg", "Bind a Yubico key" } };
            }
            if (auth == "sms" && !checkCode("sendcode:" + username, (String)args["code"]))
            {
                return factor(auth, "NEED SMS CODE", (String)args["code"], "SMS verification code");
            }
            if (auth == "totp" && !totpValid((String)acct["totp"], (String)args["totp"]))
            {
                return factor(auth, "NEED TOTP", (String)args["totp"], "2-step verification code");
            }
            String key = (String)args["u2f"] ?? "";
            if (auth == "u2f" && !(keyFormat(key) && key.Substring(0, 12) == (String)acct["u2f"] && usedKeys.Add(key)))
            {
                return factor(auth, "NEED U2F TOKEN", key, "Yubico key");
            }
            String newSecret = randomText(24);
            secrets[newSecret] = new[] { username, (String)args["udid"] ?? "" };
            return success(acct, newSecret);
        }

        private static JObject factor(String auth, String code, String given, String what)
        {
            return new JObject { { "ok", false }, { "code", code }, { "authenticator", auth }, { "msg", String.IsNullOrEmpty(given) ? what + " required" : "Wrong " + what } };
        }

        private JObject success(JObject acct, String secret)
        {
            String token = randomText(16);
            tokens[token] = (String)acct["username"];
            return new JObject
            {
                { "ok", true }, { "username", acct["username"] }, { "token", token }, { "secret", secret },
                { "next", true }, { "info", acct["info"] }, { "authenticator", acct["authenticator"] },
            };
        }

        private bool validSecret(JObject args, String username)
        {
            String[] owner;
            return secrets.TryGetValue((String)args["secret"] ?? "", out owner) && owner[0] == username && owner[1] == ((String)args["udid"] ?? "");
        }

        private JObject bound(JObject acct, String authenticator, String msg = "Bound, please sign in")
        {
            String username = (String)acct["username"];
            acct["authenticator"] = authenticator;
            acct.Remove("setup");
            pending.Remove(username);
            newTotp.Remove(username);
            return new JObject { { "ok", true }, { "username", username }, { "msg", msg } };
        }

        /// <summary>
        /// Allowed after SET NEW PASSWORD or a reset code; every secret of the user is revoked.
        /// </summary>
        private JObject setNewPassword(JObject args, JObject acct)
        {
            String username = (String)args["username"] ?? "";
            String password = (String)args["newPassword"] ?? "";
            if (acct == null || !pending.ContainsKey(username) || pending[username] != "password" || password.Length == 0)
            {
                return fail("Not allowed");
            }
            acct["password"] = hash(acct, password);
            foreach (String s in secrets.Where(p => p.Value[0] == username).Select(p => p.Key).ToList())
            {
                secrets.Remove(s);
            }
            return bound(acct, (String)acct["authenticator"], "Password set, please sign in");
        }

        private JObject signupCheck(JObject args)
        {
            String group = (String)args["groupname"], phone = (String)args["phone"];
            if (!checkCode("signup:" + group + ":" + phone, (String)args["code"]))
            {
                return fail("Wrong verification code");
            }
            String username = phone + "@" + group;
            if (account(new JObject { { "username", username } }) != null)
            {
                return fail("This phone already has an account");
            }
            signups[username] = phone;
            return new JObject { { "ok", true }, { "username", username } };
        }

        private JObject signup(JObject args)
        {
            String username = (String)args["username"] ?? "";
            String password = (String)args["password"] ?? "";
            if (!signups.ContainsKey(username) || password.Length == 0)
            {
                return fail("Not allowed");
            }
            JObject acct = new JObject
            {
                { "username", username }, { "salt", randomText(8) }, { "phone", signups[username] },
                { "authenticator", "" }, { "info", (String)args["nickname"] + ", " + (String)args["comment"] },
            };
            acct["password"] = hash(acct, password);
            ((JArray)data["accounts"]).Add(acct);
            signups.Remove(username);
            return new JObject { { "ok", true }, { "username", username }, { "msg", "Account created, please sign in" } };
        }

        /// <summary>
        /// A tunnel session for a signed-in user. With mtls the session id and key arrive
        /// encrypted with that RSA public key (OAEP, base64).
        /// </summary>
        private JObject initConnectSession(JObject args, String username)
        {
            String owner;
            if (!validSecret(args, username) || !tokens.TryGetValue((String)args["token"] ?? "", out owner) || owner != username)
            {
                return fail(Expired);
            }
            JObject network = (JObject)data["network"];
            String key = randomText(16);
            String nonce = randomText(12);
            String session = randomText(16);
            ulong sessionId = (ulong)random.Next(1, int.MaxValue) * (ulong)random.Next(1, int.MaxValue);
            tunnels.ForEach(t => t.AddSession(sessionId, session, username, key, nonce));
            String tkey = Convert.ToBase64String(Encoding.ASCII.GetBytes(key));
            String sid = sessionId.ToString();
            String mtls = (String)args["mtls"];
            if (!String.IsNullOrEmpty(mtls))
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(mtls);
                    tkey = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(key), true));
                    sid = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(sid), true));
                }
            }
            Func<int, String> at = i => "127.0.0.1:" + (TunnelsDown ? TunnelServer.ClosedPort() : tunnels[i].Port);
            return new JObject
            {
                { "ok", true }, { "session", session }, { "sessionid", sid }, { "tkey", tkey }, { "nonce", nonce },
                { "pop", new JObject { { "CTN", at(0) }, { "CUN", at(1) }, { "CMN", at(2) } } },
                { "ipinfo", new JObject { { "ISP", "CUN" } } },
                { "relay", new JObject { { "CTN", at(3) } } },
                { "dhcp", network["dhcp"] }, { "routes", network["routes"] }, { "disableroutes", network["disableroutes"] },
                { "rkey", "r" + network["routes"].Count() }, { "dkey", "d" + network["disableroutes"].Count() },
                { "dns", network["dns"] }, { "exclude_routes", network["exclude_routes"] }, { "algorithm", "chacha20" },
            };
        }
    }
}
