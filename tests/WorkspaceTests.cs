/*
 * Drives a CadWindow through its page the way the page would: WorkspaceTests share one Workspace
 * as a class fixture, so each test must leave the window and its runtime working for the others,
 * while LifecycleTests open their own to see start and shutdown. Replies are JSON lines read back
 * through ReplyFields.Get, which re-serializes a value and reads one key the way the page would
 * read it. Some tests also start and stop the runtime through Workspace.Runtime or watch its port
 * and its run.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace LorroNo.Tests
{
    public class WorkspaceTests : IClassFixture<Workspace>
    {
        readonly Workspace space;
        public WorkspaceTests(Workspace space) { this.space = space; }

        [Fact]
        public void OpensTheRuntimesPageFullScreenAndDropsTheStartupScreen()
        {
            Assert.Equal("http://127.0.0.1:" + space.Port + "/cad/", space.Web.Source.AbsoluteUri);
            // Visible is read on the UI thread on every poll until the startup panel is hidden.
            Workspace.Until(() => space.On(() => !space.Window.Controls.OfType<StartupPanel>().Single().Visible));
            Assert.Equal(space.On(() => Screen.FromControl(space.Window).Bounds), space.On(() => space.Window.Bounds));
            // run.json in the data folder exists while the runtime runs; the lifecycle tests
            // expect it gone after a stop.
            Assert.True(File.Exists(Path.Combine(space.Data, "run.json")));
        }

        [Fact]
        public void FullscreenTogglesAndRestoresTheNormalBounds()
        {
            // The window starts full screen, so the first toggle turns it off and reports false;
            // the normal bounds are 1280 by 850 with a sizable border.
            Assert.Equal(false, space.Ask("fullscreen")["result"].Get("fullscreen"));
            var status = space.Ask("window-status")["result"];
            Assert.Equal(new object[] { false, 1280, 850, "Sizable" }, new[] { status.Get("fullscreen"), status.Get("width"), status.Get("height"), status.Get("border") });
            Assert.Equal(true, space.Ask("fullscreen")["result"].Get("fullscreen"));
            status = space.Ask("window-status")["result"];
            Assert.Equal(new object[] { true, "None", space.Data }, new[] { status.Get("fullscreen"), status.Get("border"), status.Get("data") });
            Assert.Equal(space.On(() => Screen.FromControl(space.Window).Bounds.Size), space.On(() => space.Window.Size));
        }

        [Fact]
        public void SetupRepliesTheToolsStatusAndCopiesItsConfig()
        {
            var status = space.Ask("status")["result"];
            Assert.Contains("url = \"http://127.0.0.1:" + space.Port + "/mcp\"", (string)status.Get("toml"));
            Assert.Equal(true, space.Ask("copy-config")["result"].Get("ok"));
            // The clipboard is read on the STA UI thread and must hold exactly the TOML from the
            // status reply.
            Assert.Equal(status.Get("toml"), space.On(() => Clipboard.GetText()));
        }

        [Fact]
        public void SetupErrorsReplyAnError()
        {
            Assert.Equal("Unbekannte Einrichtungsaktion.", space.Ask("no-such-action")["error"]);
            // Both messages go in one UI call, so the second arrives while the first setup is
            // still open: it gets the busy error and the first still gets its result.
            space.Type("{\"id\":\"first\",\"action\":\"status\"}", "{\"id\":\"second\",\"action\":\"finish\"}");
            Assert.Equal("Eine Einrichtung läuft bereits.", Workspace.Reply("second")["error"]);
            Assert.True(Workspace.Reply("first").ContainsKey("result"));
            // With the runtime stopped, test-mcp reports that it does not answer; finally restarts
            // it on the fixture's port so later tests in this class still have it.
            Workspace.Runtime("stop", "--data-dir", space.Data);
            try { Assert.Equal("Die lokale CAD-Laufzeit antwortet nicht.", space.Ask("test-mcp")["error"]); }
            finally { Workspace.Runtime("start", "--data-dir", space.Data, "--port", space.Port.ToString(), "--bridge-port", "0"); }
        }

        [Fact]
        public void OnlyRequestsFromTheRuntimeWithAShortIdAndBodyAreAnswered()
        {
            int before = Workspace.Replies().Count;
            var foreign = new CoreWebView2WebMessageReceivedEventArgs { Source = "http://127.0.0.1:1/cad/", WebMessageAsJson = "{\"id\":\"foreign\",\"action\":\"window-status\"}" };
            // Message is private and is called directly with a source on another port, which must
            // get no reply.
            space.On(() => typeof(CadWindow).GetMethod("Message", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(space.Window, new object[] { null, foreign }));
            // A message without an id and one with a 101-character id are expected to go
            // unanswered.
            space.Type("{\"action\":\"window-status\"}", "{\"id\":\"" + new string('x', 101) + "\",\"action\":\"window-status\"}");
            // The action closes its string and adds an 8200-character field, so the body is too
            // large yet still has id "big" and gets the size error.
            Assert.Equal("Einrichtungsanfrage zu groß.", space.Ask("window-status\",\"pad\":\"" + new string('x', 8200), "big")["error"]);
            // Of the four messages above only the oversized one adds a reply.
            Assert.Equal(before + 1, Workspace.Replies().Count);
        }

        [Fact]
        public void NavigationToAnotherOriginIsCancelled()
        {
            bool? cancelled = null;
            // This handler is added after any already attached, so it sees Cancel as they left it;
            // Navigate raises the event within Type, so the value is set when Type returns.
            space.On(() => { space.Web.CoreWebView2.NavigationStarting += (s, e) => cancelled = e.Cancel; return 0; });
            // Port 1 is another origin than the runtime's page.
            space.Type("http://127.0.0.1:1/cad/");
            Assert.True(cancelled);
            space.Type(space.Web.Source.AbsoluteUri);
            Assert.False(cancelled);
        }

        [Fact]
        public void ExtensionFolderOpensExplorerOnIt()
        {
            string bin = Workspace.NewFolder(), log = Path.Combine(bin, "log"), path = Environment.GetEnvironmentVariable("PATH");
            // A shell script named explorer.exe writes its arguments to the log, so the call can
            // be checked without a real Explorer.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$@\" > " + log + "\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            // Prepended with a colon, the Unix path separator, so this folder is searched first;
            // finally restores PATH.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try { Assert.Equal(true, space.Ask("extension-folder")["result"].Get("ok")); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
            // The script runs in its own process, so the log appears some time after the reply.
            Workspace.Until(() => File.Exists(log));
            Assert.Equal(Path.Combine(Workspace.Root, "browser-extension"), File.ReadAllText(log).Trim());
        }
    }

    public class LifecycleTests
    {
        [Fact]
        public void ClosingStopsTheRuntimeItStarted()
        {
            var space = new Workspace();
            Assert.Equal(true, space.Ask("close")["result"].Get("ok"));
            Assert.True(space.Closed(20000));
            Assert.False(File.Exists(Path.Combine(space.Data, "run.json")));
            // A runtime the window started is stopped on close: its port no longer accepts
            // connections.
            Assert.False(Workspace.Answers(space.Port));
        }

        [Fact]
        public void ClosingDuringTheRuntimeStartStopsTheRuntimeItStarts()
        {
            string data = Workspace.NewFolder(), run = Path.Combine(data, "run.json"); int port = Workspace.FreePort();
            // The listener accepts connections but never answers, and run.json points at it, so
            // the window finds a recorded runtime that does not respond.
            var silent = new TcpListener(IPAddress.Loopback, 0); silent.Start();
            File.WriteAllText(run, "{\"url\":\"http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/cad/\"}");
            try
            {
                var space = new Workspace(data, port, false);
                // The window's status probe, then the start's: the start waits a second on this runtime that never answers.
                Workspace.Until(silent.Pending); var window = silent.AcceptTcpClient(); Workspace.Until(silent.Pending); var start = silent.AcceptTcpClient();
                // Closing while the start is still waiting must still stop the runtime it starts.
                space.Dispose();
                Assert.False(File.Exists(run));
                Assert.False(Workspace.Answers(port));
            }
            finally { silent.Stop(); Workspace.Runtime("stop", "--data-dir", data); }
        }

        [Fact]
        public void ARunningRuntimeIsReusedAndKeptOnClose()
        {
            string data = Workspace.NewFolder(); int port = Workspace.FreePort();
            // The runtime is started before the window, so the window must reuse it: the page is
            // its URL and it still answers after the window closes.
            string url = Workspace.Runtime("start", "--data-dir", data, "--port", port.ToString(), "--bridge-port", "0");
            try
            {
                using (var space = new Workspace(data, port)) Assert.Equal(url, space.Web.Source.AbsoluteUri);
                Assert.True(Workspace.Answers(port));
            }
            finally { Workspace.Runtime("stop", "--data-dir", data); }
        }

        [Fact]
        public void NativeHostRelaysFramedMessagesThroughTheConnector()
        {
            // Started with a chrome-extension origin, LorroNo.exe acts as a native messaging host
            // on its standard streams.
            var start = new ProcessStartInfo("mono", Program.Quote(Path.Combine(Workspace.Root, "LorroNo.exe")) + " chrome-extension://test/")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var host = Process.Start(start))
            {
                byte[] message = Encoding.UTF8.GetBytes("{\"text\":\"Grüße\"}");
                // Each frame is a 4-byte length in native byte order followed by UTF-8 JSON; the
                // length counts bytes, so {"text":"Grüße"} is 16 characters but 18 bytes.
                host.StandardInput.BaseStream.Write(BitConverter.GetBytes(message.Length), 0, 4);
                host.StandardInput.BaseStream.Write(message, 0, message.Length);
                // Closing input gives the host end of file, after which it is expected to exit
                // with code 0.
                host.StandardInput.Close();
                var output = new MemoryStream(); host.StandardOutput.BaseStream.CopyTo(output);
                host.WaitForExit();
                byte[] reply = output.ToArray();
                Assert.Equal(0, host.ExitCode);
                // The reply's 4-byte prefix must equal the length of the JSON after it.
                Assert.Equal(reply.Length - 4, BitConverter.ToInt32(reply, 0));
                Assert.Equal("{\"origin\":\"chrome-extension://test/\",\"message\":{\"text\":\"Grüße\"}}", Encoding.UTF8.GetString(reply, 4, reply.Length - 4));
            }
        }
    }

    static class ReplyFields
    {
        /// <summary>A field of a reply, as the page would read it from its JSON.</summary>
        public static object Get(this object result, string key)
        {
            var serializer = new JavaScriptSerializer();
            // The round trip turns any reply value into plain JSON types such as int, bool and
            // string; a missing key throws KeyNotFoundException.
            return serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(serializer.Serialize(result))[key];
        }
    }
}
