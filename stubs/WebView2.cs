// Stand-in for the WebView2 control and its runtime (Edge WebView2 Runtime, WebView2Loader.dll), used off
// Windows where neither exists. It is no browser: it renders nothing and runs no script. Navigate fetches the
// page over HTTP and shows its text; AddScriptToExecuteOnDocumentCreatedAsync only keeps the script, and
// ExecuteScriptAsync returns "null", what WebView2 gives for a script without a value. The line below the page
// stands for what the page itself would do: a line starting with { is posted as a web message from the page,
// "new URL" asks for a new window, any other line is navigated to. Messages to the page are shown under it and
// written as one line to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox messages = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 90 };
        private readonly TextBox line = new TextBox { Dock = DockStyle.Bottom };
        private readonly List<string> scripts = new List<string>();
        private static readonly HttpClient http = new HttpClient();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            line.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                string text = line.Text.Trim(); line.Clear();
                try { Enter(text); }
                catch (Exception ex) { Show(ex.Message); }
            };
            view.Controls.Add(page); view.Controls.Add(messages); view.Controls.Add(line);
        }

        /// <summary>
        /// What the page would do for a line typed below it.
        /// </summary>
        internal void Enter(string text)
        {
            if (text.StartsWith("{"))
            {
                var message = new CoreWebView2WebMessageReceivedEventArgs { Source = view.Source == null ? "about:blank" : view.Source.AbsoluteUri, WebMessageAsJson = text };
                WebMessageReceived?.Invoke(this, message);
            }
            else if (text.StartsWith("new ")) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = text.Substring(4).Trim() });
            else Navigate(text);
        }

        public void Navigate(string uri)
        {
            // Like WebView2, a relative or malformed address throws ArgumentException (UriFormatException).
            var address = new Uri(uri);
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = address.AbsoluteUri };
            NavigationStarting?.Invoke(this, starting);
            if (!starting.Cancel) Load(address);
        }

        private async void Load(Uri address)
        {
            bool success = false; string text;
            try
            {
                using (var response = await http.GetAsync(address))
                {
                    success = response.IsSuccessStatusCode;
                    text = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex) { text = ex.Message; }
            view.Source = address;
            page.Text = Regex.Replace(text, "<[^>]*>", " ").Trim();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            await Task.Yield(); // WebView2 answers later, never within the call.
            return "null";
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Show(webMessageAsJson);
            Console.WriteLine(webMessageAsJson);
        }

        private void Show(string text)
        {
            messages.AppendText(text + Environment.NewLine);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Core.CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; internal set; }

        public Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new Core.CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
