/*
 * Starts a Windows Forms desktop program or, when a browser launches it with an extension origin,
 * bridges native messaging between the browser and a Node script. Main picks the program root,
 * which is the Daten subfolder when it holds release.json. It then points WebView2 assembly and
 * native DLL lookup there before calling Run. Run either bridges, sends a quit request, or allows
 * one window per data folder through a named mutex and pipe. Both names come from a hash of the
 * data path, so launches that share a folder find each other. StartupPanel draws the centred
 * splash screen with minimize and close buttons.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorroNo
{
    internal static class Program
    {
        /// <summary>
        /// Adds the folder to the native DLL search path for this process and returns false on
        /// failure, which Main reports before exiting with 1.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
            "kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string path);

        [STAThread]
        private static int Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Liegen die Programmdateien in Daten/, werden WebView2-Assemblies und native DLLs dort gesucht.
            string root = File.Exists(Path.Combine(baseDir, "Daten", "release.json"))
                ? Path.Combine(baseDir, "Daten")
                : baseDir;
            if (root != baseDir)
            {
                // Answers only for the two WebView2 assemblies and returns null for every other
                // name, which leaves those to normal resolution; the event fires only after the
                // default probe has failed.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, eventArgs) =>
                {
                    string name = new System.Reflection.AssemblyName(eventArgs.Name).Name;
                    return name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms"
                        ? null : System.Reflection.Assembly.LoadFrom(Path.Combine(root, name + ".dll"));
                };
                if (!SetDllDirectory(root))
                {
                    MessageBox.Show("Programmdateien im Ordner Daten konnten nicht geladen werden.", "LORRONO");
                    return 1;
                }
            }
            // Eigentlicher Einstieg in eigener, nicht inlinebarer Methode, damit Abhängigkeiten
            // erst nach SetDllDirectory/AssemblyResolve aufgelöst werden.
            return Run(root, args);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string root, string[] args)
        {
            // Einstieg für die Erweiterung: Browser startet die registrierte EXE als Native-Messaging-Host.
            if (args.Length > 0 && args[0].StartsWith("chrome-extension://", StringComparison.Ordinal))
            {
                // The browser passes the extension origin as the first argument; any further
                // arguments are ignored here.
                return NativeHost(root, args[0]);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string userData = Environment.GetEnvironmentVariable("LORRONO_DESKTOP_DATA_DIR");
            // A blank or missing environment value falls back to a folder under
            // LocalApplicationData; the full path is then normalised so that different spellings
            // of one folder produce the same key.
            if (string.IsNullOrWhiteSpace(userData)) userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORRONO", "Desktop");
            userData = Path.GetFullPath(userData);
            Directory.CreateDirectory(userData);
            bool owner;
            // Upper-casing before hashing maps paths that differ only in case to one key. The
            // Base64 text of the 32-byte hash is 44 characters, and after the replacement it holds
            // only letters, digits, underscores and '='.
            string key = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(userData.ToUpperInvariant()))).Replace('/', '_').Replace('+', '_');
            string pipe = "LORRONO-" + key;
            // Quit asks a running instance to close and exits with 0 whether or not one answered.
            if (args.Length > 0 && args[0] == "--quit")
            {
                SendPipe(pipe, "close");
                return 0;
            }
            // The creator gets owner true and keeps the mutex while Application.Run blocks, so
            // later launches see owner false.
            using (new System.Threading.Mutex(true, "Local\\LORRONO-" + key, out owner))
            {
                if (!owner)
                {
                    // A second launch only asks the first one to come forward and then exits.
                    SendPipe(pipe, "activate");
                    return 0;
                }
                try
                {
                    Application.Run(new CadWindow(root, userData, pipe));
                    return 0;
                }
                catch (Exception ex)
                {
                    // Covers failures from building the window and from the message loop, and maps
                    // them to exit code 1.
                    MessageBox.Show(ex.Message, "LORRONO", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }
        }

        /// <summary>
        /// Waits up to 3 seconds for a listening server; a timeout or any other failure is
        /// swallowed, so callers cannot tell whether the message arrived. The text has no
        /// terminator, and disposing the writer closes the pipe, which marks the end.
        /// </summary>
        private static void SendPipe(string name, string action)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
                {
                    client.Connect(3000);
                    using (var writer = new StreamWriter(client)) writer.Write(action);
                }
            }
            catch { }
        }

        /// <summary>
        /// Wraps a value in quotes for a Windows command line. Backslashes are counted and doubled
        /// only before a quote or the closing quote, and each quote gets one more. Example: a\"b
        /// gives "a\\\"b", and C:\dir\ gives "C:\dir\\".
        /// </summary>
        internal static string Quote(string value)
        {
            StringBuilder b = new StringBuilder(); b.Append('"'); int slashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') b.Append('\\', slashes * 2 + 1).Append('"'); else b.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            b.Append('\\', slashes * 2).Append('"'); return b.ToString();
        }
        internal static ProcessStartInfo Node(string root, params string[] args)
        {
            // Each argument is quoted separately and the results are joined with spaces.
            return new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), string.Join(" ", args.Select(Quote)))
            {
                // All three streams are redirected, so callers must drain stdout and stderr or
                // node can block on a full pipe.
                WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
        }
        private static int NativeHost(string root, string origin)
        {
            using (Process node = Process.Start(Node(root, Path.Combine(root, "server", "web-cad-connector.mjs"), origin)))
            {
                // Reads stderr in the background and discards it, only so that node never stalls
                // writing to it.
                node.StandardError.ReadToEndAsync();
                Task.Run(() =>
                {
                    try
                    {
                        Stream input = Console.OpenStandardInput(); byte[] buffer = new byte[8192]; int n;
                        // Flushes after every chunk so that each browser message reaches node at
                        // once. When stdin ends, the finally block closes node's stdin to signal
                        // the end of input.
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { node.StandardInput.BaseStream.Write(buffer, 0, n); node.StandardInput.BaseStream.Flush(); }
                    }
                    finally { try { node.StandardInput.Close(); } catch { } }
                });
                // Blocks until node closes its stdout, passing everything it writes to the
                // browser.
                node.StandardOutput.BaseStream.CopyTo(Console.OpenStandardOutput());
                if (!node.WaitForExit(5000)) try { node.Kill(); } catch { }
                // Returns 1 when node was killed or had not exited by then.
                return node.HasExited ? node.ExitCode : 1;
            }
        }
    }

    // Kompakter Startbildschirm des Launchers.
    internal sealed class StartupPanel : Panel
    {
        private readonly System.Drawing.Image logo;
        public StartupPanel()
        {
            // Text holds the status line drawn in the middle, and setting it repaints through
            // OnTextChanged.
            DoubleBuffered = true; BackColor = System.Drawing.Color.FromArgb(24, 41, 52);
            Text = "Dein Arbeitsplatz wird vorbereitet …";
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("LorroNo.Brand.png"))
                if (s != null) using (var picture = System.Drawing.Image.FromStream(s)) logo = new System.Drawing.Bitmap(picture);
            var minimize = new Button { Text = "—", AccessibleName = "LORRONO minimieren", FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.White, BackColor = BackColor, TabStop = true };
            var close = new Button { Text = "×", AccessibleName = "LORRONO schließen", FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.White, BackColor = BackColor, TabStop = true };
            minimize.FlatAppearance.BorderSize = close.FlatAppearance.BorderSize = 0;
            minimize.Click += (s, e) => { Form f = FindForm(); if (f != null) f.WindowState = FormWindowState.Minimized; };
            close.Click += (s, e) => { Form f = FindForm(); if (f != null) f.Close(); };
            Controls.Add(minimize); Controls.Add(close);
            Resize += (s, e) =>
            {
                // Buttons are 44x32 at 96 DPI, so 66x48 at 144 DPI. Close sits 4 px from the right
                // edge and minimize sits directly left of it.
                float scale; using (var g = CreateGraphics()) scale = g.DpiY / 96f; int width = (int)(44 * scale), height = (int)(32 * scale);
                close.Bounds = new System.Drawing.Rectangle(ClientSize.Width - width - 4, 4, width, height);
                minimize.Bounds = new System.Drawing.Rectangle(ClientSize.Width - width * 2 - 4, 4, width, height);
                Invalidate();
            };
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float scaleY = g.DpiY / 96f;
            float centerX = ClientSize.Width / 2f;
            // Example at 96 DPI: an 800 px width gives min(620, 752) = 620, while 150 px gives
            // 102, raised to 120.
            float panelWidth = Math.Max(120, Math.Min(620 * scaleY, ClientSize.Width - 48 * scaleY));
            using (var titleFont = new System.Drawing.Font("Segoe UI", 30, System.Drawing.FontStyle.Bold))
            using (var cadFont = new System.Drawing.Font("Segoe UI", 25))
            using (var textFont = new System.Drawing.Font("Segoe UI", 11))
            using (var footnote = new System.Drawing.Font("Segoe UI", 9))
            using (var center = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center })
            {
                float logoWidth = logo != null ? Math.Min(230 * scaleY, panelWidth) : 0;
                // The logo keeps its aspect ratio at the chosen width.
                float logoHeight = logo != null ? logoWidth * logo.Height / logo.Width : titleFont.GetHeight(g);
                float cadSize = cadFont.GetHeight(g);
                float textSize = g.MeasureString(Text, textFont, (int)panelWidth, center).Height;
                float footnoteSize = footnote.GetHeight(g);
                // Sums every height and gap drawn below, so the block can be centred vertically.
                // The 42-unit floor keeps it clear of the buttons in short windows.
                float content = logoHeight + 22 * scaleY + cadSize + 24 * scaleY + textSize + 24 * scaleY + 3 * scaleY + 18 * scaleY + footnoteSize;
                float y = Math.Max(42 * scaleY, (ClientSize.Height - content) / 2);
                if (logo != null) g.DrawImage(logo, new System.Drawing.RectangleF(centerX - logoWidth / 2, y, logoWidth, logoHeight));
                else Draw(g, "WELVALIO®AI", titleFont, System.Drawing.Color.White, y);
                y += logoHeight + 22 * scaleY; Draw(g, "CAD", cadFont, System.Drawing.Color.White, y);
                y += cadSize + 24 * scaleY;
                using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(187, 209, 219))) g.DrawString(Text, textFont, brush, new System.Drawing.RectangleF(centerX - panelWidth / 2, y, panelWidth, textSize), center);
                y += textSize + 24 * scaleY;
                using (var track = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(49, 72, 84))) g.FillRectangle(track, centerX - 100 * scaleY, y, 200 * scaleY, 3 * scaleY);
                // The fill is a fixed 130 of the 200-unit track and does not show real progress.
                using (var fill = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(96, 203, 209))) g.FillRectangle(fill, centerX - 100 * scaleY, y, 130 * scaleY, 3 * scaleY);
                // 21 covers the 3-unit bar plus the 18-unit gap counted in content.
                y += 21 * scaleY;
                Draw(g, "WELVALIO GmbH", footnote, System.Drawing.Color.FromArgb(144, 170, 183), y);
            }
        }
        private void Draw(System.Drawing.Graphics g, string value, System.Drawing.Font font, System.Drawing.Color color, float y)
        {
            using (var brush = new System.Drawing.SolidBrush(color))
            {
                // Centres the string horizontally by measuring it first.
                var size = g.MeasureString(value, font); g.DrawString(value, font, brush, (ClientSize.Width - size.Width) / 2, y);
            }
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void Dispose(bool disposing) { if (disposing && logo != null) logo.Dispose(); base.Dispose(disposing); }
    }
}
