/*
 * Drives the CloudConnect window from xUnit tests. Ui starts one background STA thread with a
 * message loop and marshals calls onto it through a control created there. App creates and shows
 * the form on that thread, then reads, writes and invokes its members by reflection. TestBase
 * wipes the program's registry key, clears Common's run secret and starts a fresh ApiServer for
 * each test, and captures all Console output in one synchronized buffer so tests can scrape codes
 * from it. Dispose closes every window opened with Start before stopping the server and wiping the
 * registry again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using StubServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxneVio.Tests
{
    /// <summary>
    /// One UI thread with a message loop for every form the tests open, as Program.Main has.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Created on the UI thread, so Invoke and BeginInvoke on it run work on that thread.
        /// </summary>
        private static readonly Control invoker;

        static Ui()
        {
            // Blocks the static constructor until the handle exists; without a handle
            // InvokeRequired would be false and work would run on the caller's thread.
            ManualResetEvent ready = new ManualResetEvent(false);
            Control created = null;
            Thread thread = new Thread(() =>
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                created = new Control();
                created.CreateControl();
                // Reading Handle makes sure the window handle exists on this thread, which ties
                // the control to it.
                IntPtr handle = created.Handle;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ready.Set();
                // Runs with no form, so closing a test's window never ends the loop; the thread
                // lives as long as the process.
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the test process alive after the tests
            // finish.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            invoker = created;
        }

        public static T Run<T>(Func<T> work)
        {
            // Invoke blocks until work returns and rethrows its exception on the caller; on the UI
            // thread itself work runs directly.
            return invoker.InvokeRequired ? (T)invoker.Invoke(work) : work();
        }

        public static void Run(Action work)
        {
            Run(() => { work(); return 0; });
        }

        public static void Post(Action work)
        {
            // Returns at once, so any exception from work surfaces on the UI thread, not in the
            // test.
            invoker.BeginInvoke(work);
        }

        /// <summary>
        /// Raises a control's event through its protected On... method, as the user's action does.
        /// </summary>
        public static void Raise(Control control, String method, EventArgs e)
        {
            // A virtual method found on Control dispatches to the override, so Raise(button,
            // "OnClick", EventArgs.Empty) runs Button.OnClick and fires its Click handlers.
            Run(() => typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new Object[] { e }));
        }

        public static void Until(Func<bool> condition, String what, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is evaluated on the UI thread and polled every 50 ms, so the default
            // 15 seconds gives about 300 checks before the assertion fails.
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// The program's window, driven through its own controls and handlers.
    /// </summary>
    public class App : IDisposable
    {
        public readonly CloudConnect Form;

        public App()
        {
            // Built and shown on the UI thread so the form's handle and its events belong to that
            // thread.
            Form = Ui.Run(() =>
            {
                CloudConnect f = new CloudConnect();
                f.Show();
                return f;
            });
            // The constructor returns only once the form's _toLoginPanel field reads 0.
            Ui.Until(() => Get<int>("_toLoginPanel") == 0, "the first tick");
        }

        public T Get<T>(String name)
        {
            // Reads on the calling thread; Text, Shown and WaitText wrap it in Ui.Run. An unknown
            // name makes GetField return null and GetValue throw.
            return (T)typeof(CloudConnect).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Form);
        }

        public void Set(String name, Object value)
        {
            // Searches only non-public fields, unlike Get, which also finds public ones.
            Ui.Run(() => typeof(CloudConnect).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value));
        }

        public Object Call(String method, params Object[] args)
        {
            // Exceptions thrown by the invoked method arrive wrapped in a
            // TargetInvocationException.
            return Ui.Run(() => typeof(CloudConnect).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(Form, args));
        }

        public String Text(String control)
        {
            return Ui.Run(() => Get<Control>(control).Text);
        }

        public void Type(String control, String text)
        {
            // Setting Text raises TextChanged, so handlers run as they would for typed input.
            Ui.Run(() => { Get<Control>(control).Text = text; });
        }

        /// <summary>
        /// Raises the button's Click, as a click does, also while the window is hidden.
        /// </summary>
        public void Click(String button)
        {
            Ui.Raise(Get<Button>(button), "OnClick", EventArgs.Empty);
        }

        public bool Shown(String control)
        {
            // Visible is false whenever a parent is hidden, not only when the control itself is.
            return Ui.Run(() => Get<Control>(control).Visible);
        }

        public void WaitShown(String control)
        {
            Ui.Until(() => Shown(control), control + " shown");
        }

        public void WaitText(String control, String text)
        {
            Ui.Until(() => Get<Control>(control).Text == text, control + " = " + text);
        }

        public void Dispose()
        {
            // Closed and disposed on the UI thread that created the form.
            Ui.Run(() =>
            {
                Form.Close();
                Form.Dispose();
            });
        }
    }

    /// <summary>
    /// A fresh API stand-in, registry and window for each test, with the stand-in's console kept.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        /// <summary>
        /// One buffer for all tests; each TestBase constructor clears it.
        /// </summary>
        private static readonly StringWriter console = new StringWriter();
        private static readonly TextWriter shared;
        protected readonly ApiServer Server;
        private readonly List<App> apps = new List<App>();

        static TestBase()
        {
            shared = TextWriter.Synchronized(console);
            Console.SetOut(shared);
        }

        protected TestBase(bool tunnelsDown = false)
        {
            // false means a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CloudConnect", false);
            NewRun();
            lock (shared)
            {
                // Cleared so that FromConsole sees only this test's output.
                console.GetStringBuilder().Clear();
            }
            // Reads accounts.json from the test binaries' folder.
            Server = new ApiServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json")) { TunnelsDown = tunnelsDown };
            Server.Start(TunnelServer.ClosedPort());
            // Set before Start creates any window.
            Environment.SetEnvironmentVariable("CLOUDCONNECT_API", Server.Address);
        }

        /// <summary>
        /// Common forgets this run's secret, as a new start of the program has none in memory.
        /// </summary>
        protected static void NewRun()
        {
            // Sets the static runSecret field to null.
            typeof(Common).GetField("runSecret", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        protected App Start()
        {
            App app = new App();
            // Kept so Dispose closes every window the test opened.
            apps.Add(app);
            return app;
        }

        protected static String ConsoleText()
        {
            lock (shared)
            {
                return console.ToString();
            }
        }

        /// <summary>
        /// The last match of pattern's first group on the stand-in's console.
        /// </summary>
        protected static String FromConsole(String pattern)
        {
            MatchCollection m = Regex.Matches(ConsoleText(), pattern);
            Assert.True(m.Count > 0, "console has no " + pattern);
            // Group 1 of the last match; after two SMS messages this returns the newer code.
            return m[m.Count - 1].Groups[1].Value;
        }

        protected static String Sms()
        {
            return FromConsole(@"your CloudConnect code is (\d{6})");
        }

        protected static String Totp(String secret)
        {
            // Uses OtpNet's defaults: a 30-second step and 6 digits for the current time.
            return new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret)).ComputeTotp();
        }

        private static readonly Random random = new Random();

        /// <summary>
        /// A hardware key's one-time password: its 12-character id and 32 modhex characters.
        /// </summary>
        protected static String Key(String id)
        {
            // Picks 32 times from the 16 modhex letters and appends them to id.
            return id + new String(Enumerable.Range(0, 32).Select(i => "cbdefghijklnrtuv"[random.Next(16)]).ToArray());
        }

        /// <summary>
        /// Types the username and password and signs in; waits for the reply.
        /// </summary>
        protected static void SignIn(App app, String username, String password)
        {
            app.Type("userInput", username);
            app.Type("passwordInput", password);
            app.Click("signinBtn");
            // Returns once loginPanel is enabled again.
            Ui.Until(() => app.Get<Control>("loginPanel").Enabled, "the sign-in reply");
        }

        protected static String Stored(String name)
        {
            return Common.GetRegistData(name);
        }

        /// <summary>
        /// The stand-in machine's route table, one "dest/mask via hop if n" a row.
        /// </summary>
        protected static List<String> Routes()
        {
            int size = 0;
            // The first call passes no buffer and only fills size with the bytes needed; the
            // second call fills the buffer of that size. true asks for a sorted table.
            iphlpapi.GetIpForwardTable(IntPtr.Zero, ref size, true);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            iphlpapi.GetIpForwardTable(buffer, ref size, true);
            iphlpapi.IPForwardTable table = iphlpapi.ReadIPForwardTable(buffer);
            // Freed once ReadIPForwardTable has read the rows.
            Marshal.FreeHGlobal(buffer);
            return table.Table.Select(r => new v4addr(r.dwForwardDest) + "/" + new v4addr(r.dwForwardMask) + " via " + new v4addr(r.dwForwardNextHop) + " if " + r.dwForwardIfIndex).ToList();
        }

        public virtual void Dispose()
        {
            // Windows are closed before the server stops so none of them is still using it.
            apps.ForEach(a => a.Dispose());
            Server.Stop();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CloudConnect", false);
        }
    }
}
