/*
 * Runs a CadWindow for the tests: a static UI thread with its own message loop hosts every window,
 * Console output is captured so the window's replies to the page can be searched, and the page's
 * side is typed through CoreWebView2.Enter. Ask builds a JSON message with a fresh id, Type hands
 * it to the page on the UI thread, and Reply polls the captured output until a line with that id
 * appears. Ports go into process-wide environment variables before each window is built, and
 * Dispose closes the window and waits for FormClosed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorroNo.Tests
{
    /// <summary>
    /// CadWindow as Program.Run opens it, with the build's install folder (the stand-ins) as root and a new
    /// data folder. All windows run on one thread with a message loop: Mono's Windows Forms keeps to one UI
    /// thread. The page's side is the WebView2 stand-in's line.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        public static readonly string Root = Path.GetDirectoryName(typeof(Workspace).Assembly.Location);
        /// <summary>
        /// Holds every Console line of the whole run; it is never cleared, so reply ids must stay
        /// unique across tests.
        /// </summary>
        static readonly StringWriter replies = new StringWriter();
        /// <summary>
        /// Created once, in static initialisation; every window and every On call goes through this
        /// control's thread.
        /// </summary>
        static readonly Control ui = UiThread();
        static int lastId;
        public readonly string Data;
        public readonly int Port;
        internal readonly CadWindow Window;
        internal readonly WebView2 Web;
        readonly ManualResetEventSlim closed = new ManualResetEventSlim();

        /// <summary>
        /// Synchronized because the window writes from the UI thread while tests read from theirs.
        /// </summary>
        static Workspace() { Console.SetOut(TextWriter.Synchronized(replies)); }

        static Control UiThread()
        {
            Control control = null; var ready = new ManualResetEventSlim();
            // The control is created and given a handle on the new thread, so BeginInvoke on it
            // runs work there; Application.Run without a form just keeps the message loop alive,
            // and IsBackground lets the process exit.
            var thread = new Thread(() => { control = new Control(); control.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); Assert.True(ready.Wait(20000), "UI thread did not start");
            return control;
        }

        public Workspace() : this(NewFolder(), FreePort()) { }

        /// <summary>
        /// The environment variables are process-wide, so each new Workspace overwrites the
        /// previous one's ports; loaded false skips waiting for the page, for a window whose page
        /// never loads.
        /// </summary>
        internal Workspace(string data, int port, bool loaded = true)
        {
            Data = data; Port = port;
            Environment.SetEnvironmentVariable("LORRONO_DESKTOP_HTTP_PORT", port.ToString());
            Environment.SetEnvironmentVariable("LORRONO_DESKTOP_BRIDGE_PORT", FreePort().ToString());
            Window = On(() => new CadWindow(Root, Data, "LORRONO-test"));
            // Single fails the test unless the window holds exactly one WebView2.
            Web = Window.Controls.OfType<WebView2>().Single();
            Window.FormClosed += (s, e) => closed.Set();
            On(() => { Window.Show(); return 0; });
            // Source is set only when a load finishes, successful or not.
            if (loaded) Until(() => Web.Source != null);
        }

        public static string NewFolder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lorrono-" + Guid.NewGuid().ToString("N"))).FullName; }

        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which is released again before use.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
        }

        /// <summary>
        /// Polls every 50 ms and fails after 20 seconds; the condition runs on the calling thread,
        /// so checks on controls must go through On.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(20);
            while (!condition()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(50); }
        }

        public T On<T>(Func<T> action)
        {
            var call = ui.BeginInvoke(action);
            Assert.True(call.AsyncWaitHandle.WaitOne(20000), "UI thread blocked");
            // EndInvoke returns the action's value or rethrows what it threw; callers without a
            // result return 0.
            return (T)ui.EndInvoke(call);
        }

        /// <summary>
        /// All lines go through Enter in one UI call, so the window handles none of them before the
        /// last is typed, and an exception from Enter reaches the test.
        /// </summary>
        public void Type(params string[] lines) { On(() => { foreach (string line in lines) Web.CoreWebView2.Enter(line); return 0; }); }

        public static List<string> Replies() { return replies.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList(); }

        /// <summary>Posts {"id":..,"action":action} from the page and returns the window's reply.</summary>
        public Dictionary<string, object> Ask(string action, string id = null)
        {
            id = id ?? "t" + Interlocked.Increment(ref lastId);
            // action is inserted unescaped, so a caller can close its string and add more fields.
            Type("{\"id\":\"" + id + "\",\"action\":\"" + action + "\"}");
            return Reply(id);
        }

        public static Dictionary<string, object> Reply(string id)
        {
            string line = null;
            // Takes the first captured line that starts with this id, which requires the id to be
            // the reply's first JSON member.
            Until(() => (line = Replies().FirstOrDefault(r => r.StartsWith("{\"id\":\"" + id + "\""))) != null);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
        }

        /// <summary>Runs the install folder's CAD runtime through Program.Node.</summary>
        public static string Runtime(params string[] args)
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
            using (var node = Process.Start(Program.Node(Root, new[] { Path.Combine(Root, "scripts", "cad-runtime.mjs") }.Concat(args).ToArray())))
            {
                string output = node.StandardOutput.ReadToEnd(); node.WaitForExit(); return output.Trim();
            }
        }

        public static bool Answers(int port)
        {
            // True when anything accepts a TCP connection on the port.
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        public bool Closed(int milliseconds) { return closed.Wait(milliseconds); }

        public void Dispose()
        {
            // A window already closed, for example by the "close" action, is left alone.
            if (closed.IsSet) return;
            // Close must run on the UI thread; BeginInvoke does not wait for it, and the
            // FormClosed wait below bounds the time.
            ui.BeginInvoke(new Action(Window.Close));
            Assert.True(Closed(20000));
        }
    }
}
