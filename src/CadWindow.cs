/*
 * Hosts a local CAD web app in a full-screen WinForms window with an embedded WebView2 browser,
 * starting the app's local Node server on first show and stopping it on close if this window
 * started it. A named pipe accepts "close" and "activate" commands from other processes. The page
 * talks to the window through web messages: window actions, clipboard images and setup commands
 * that run further Node scripts, each answered by id. The origin of the server's URL limits where
 * the browser may navigate and which messages are handled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace LorroNo {
sealed class CadWindow : Form {
 /// <summary>
 /// The serializer limit is raised so a clipboard reply fits: 20,000,000 PNG bytes become
 /// 26,666,668 base64 characters, under 28,000,000.
 /// </summary>
 readonly string root,data,pipeName; NamedPipeServerStream listeningPipe; readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=28000000}; readonly WebView2 web=new WebView2();
 /// <summary>
 /// cadUrl stays null until the server has started, and navigation is only restricted once it is
 /// set. starting keeps the start task so closing can wait for it. full starts true because the
 /// constructor opens the window borderless over the whole screen; normal and normalBorder are what
 /// leaving full screen restores. setupGate lets only one setup command run at a time.
 /// </summary>
 string cadUrl; Task<string> starting; bool ownsRuntime,closing,shutdownPending,full=true; Rectangle normal; FormBorderStyle normalBorder=FormBorderStyle.Sizable; readonly StartupPanel startup=new StartupPanel(); readonly SemaphoreSlim setupGate=new SemaphoreSlim(1,1);
 /// <summary>
 /// The restore rectangle is 1280x850, clamped to the working area and centred in it; with a
 /// 1920x1040 area at 0,0 it is placed at 320,95.
 /// </summary>
 public CadWindow(string package,string profile,string pipe){pipeName=pipe;root=package;data=profile;Text="LORRONO";BackColor=ColorTranslator.FromHtml("#182934");MinimumSize=new Size(900,600);Width=1280;Height=850;StartPosition=FormStartPosition.CenterScreen;KeyPreview=true;var w=Screen.FromControl(this).WorkingArea;normal=new Rectangle(w.Left+(w.Width-Math.Min(1280,w.Width))/2,w.Top+(w.Height-Math.Min(850,w.Height))/2,Math.Min(1280,w.Width),Math.Min(850,w.Height));
 // A failure to read the icon is ignored. The window then covers the full screen bounds without a
 // border, and the startup panel sits over the browser until the app's page loads.
 try{Icon=Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);}catch{} FormBorderStyle=FormBorderStyle.None;WindowState=FormWindowState.Normal;Bounds=Screen.FromControl(this).Bounds;web.Dock=DockStyle.Fill;Controls.Add(web);startup.Dock=DockStyle.Fill;Controls.Add(startup);startup.BringToFront();
  // The pipe listener starts before initialization. Disposing the listening pipe on close makes
  // its pending wait throw, and the listener then returns because closing is already set.
  Shown+=async(s,e)=>{ ListenForCommands();await Initialize(); };FormClosing+=OnClosing;FormClosed+=(s,e)=>{try{if(listeningPipe!=null)listeningPipe.Dispose();}catch{}};KeyDown+=(s,e)=>{if(e.KeyCode==Keys.F11){ToggleFullscreen();e.Handled=true;}};}
 /// <summary>
 /// Runs as a loop on the UI thread, so Close and Activate run there. Each pass makes a
 /// single-instance, inbound pipe that only the current user may open, and reads until the client
 /// disconnects. Commands other than "close" and "activate" are ignored. After an error the loop
 /// ends if the form is closing; otherwise it tries again.
 /// </summary>
 async void ListenForCommands(){while(!IsDisposed&&!closing){try{var security=new PipeSecurity();security.AddAccessRule(new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User,PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));using(var pipe=new NamedPipeServerStream(pipeName,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,1024,1024,security)){listeningPipe=pipe;await pipe.WaitForConnectionAsync();string command;using(var reader=new StreamReader(pipe)){command=await reader.ReadToEndAsync();}if(IsDisposed)return;if(command=="close")Close();else if(command=="activate"){if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();}}}catch{if(IsDisposed||closing)return;}
  await Task.Delay(200);}}
 /// <summary>
 /// Both output streams are read while the process runs, so a full pipe buffer cannot stall it. A
 /// non-zero exit code throws with the trimmed error text, or with a generic message if there is
 /// none; otherwise the trimmed standard output is the result.
 /// </summary>
 async Task<string> Run(params string[] args){using(var p=Process.Start(Program.Node(root,args))){var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();await Task.Run(p.WaitForExit);string text=await output;string detail=await error;if(p.ExitCode!=0)throw new Exception(string.IsNullOrWhiteSpace(detail)?"Die lokale Aktion konnte nicht abgeschlossen werden.":detail.Trim());return text.Trim();}}
 /// <summary>
 /// The debugging port is only used if it parses to 1024-65535; the browser then listens on
 /// loopback only and renders in software.
 /// </summary>
 async Task Initialize(){try{var options=new CoreWebView2EnvironmentOptions();string inspectPort=Environment.GetEnvironmentVariable("LORRONO_DESKTOP_INSPECT_PORT");int inspect;if(int.TryParse(inspectPort,out inspect)&&inspect>=1024&&inspect<=65535)options.AdditionalBrowserArguments="--remote-debugging-port="+inspect+" --remote-debugging-address=127.0.0.1 --use-angle=swiftshader --enable-unsafe-swiftshader";
  // Browser data lives in the profile's WebView folder. Pop-up windows are never opened in the
  // browser; they go to OpenOfficial. The startup panel is hidden only after a successful
  // navigation ends on the server's origin. The injected marker object exists before any page
  // script runs.
  var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(data,"WebView"),options);await web.EnsureCoreWebView2Async(environment);web.CoreWebView2.Settings.AreDevToolsEnabled=!string.IsNullOrEmpty(inspectPort); web.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;web.CoreWebView2.Settings.IsStatusBarEnabled=false;web.CoreWebView2.NavigationStarting+=(s,e)=>{if(cadUrl!=null&&!SameOrigin(e.Uri))e.Cancel=true;};web.CoreWebView2.NewWindowRequested+=(s,e)=>{e.Handled=true;OpenOfficial(e.Uri);};web.CoreWebView2.WebMessageReceived+=Message;web.CoreWebView2.NavigationCompleted+=(s,e)=>{if(e.IsSuccess&&SameOrigin(web.Source==null?"":web.Source.AbsoluteUri))startup.Visible=false;};await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.__LORRONO_DESKTOP__={version:1};");startup.Text="Dein Arbeitsplatz wird vorbereitet …";
  // Checks whether a server from an earlier start still answers. A missing or unreadable run.json,
  // a missing url, or no success within one second all leave alreadyRunning false.
  bool alreadyRunning=false;try{var run=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(Path.Combine(data,"run.json")));using(var probe=new HttpClient()){probe.Timeout=TimeSpan.FromSeconds(1);alreadyRunning=(await probe.GetAsync(new Uri(new Uri((string)run["url"]),"/__cad_runtime/status"))).IsSuccessStatusCode;}}catch{}
  string httpPort=Environment.GetEnvironmentVariable("LORRONO_DESKTOP_HTTP_PORT"),bridgePort=Environment.GetEnvironmentVariable("LORRONO_DESKTOP_BRIDGE_PORT");cadUrl=await(starting=Run(Path.Combine(root,"scripts","cad-runtime.mjs"),"start","--data-dir",data,"--port",httpPort==null?"56310":httpPort,"--bridge-port",bridgePort==null?"56311":bridgePort));Uri cadAddress;if(!Uri.TryCreate(cadUrl,UriKind.Absolute,out cadAddress)||cadAddress.Host!="127.0.0.1"||cadAddress.Scheme!="http"||cadAddress.AbsolutePath!="/cad/")throw new Exception("Die lokale CAD-Adresse ist ungültig.");ownsRuntime=!alreadyRunning;web.CoreWebView2.Navigate(cadUrl);
 } catch(Exception ex){string message=ex.Message;if(message.IndexOf("WebView2",StringComparison.OrdinalIgnoreCase)>=0)message="Die Microsoft WebView2 Runtime wird benötigt. Installiere sie über Microsoft und starte LORRONO erneut.\n\n"+message;MessageBox.Show(this,message,"LORRONO starten",MessageBoxButtons.OK,MessageBoxIcon.Error);Close();}}
 bool SameOrigin(string source){Uri a,b;return Uri.TryCreate(cadUrl,UriKind.Absolute,out a)&&Uri.TryCreate(source,UriKind.Absolute,out b)&&a.GetLeftPart(UriPartial.Authority)==b.GetLeftPart(UriPartial.Authority);}
 /// <summary>
 /// Only messages from the server's origin are handled. A request without an id, or with an id over
 /// 100 characters, gets no reply at all, because the page matches replies by id. A request over 8192
 /// characters gets an error reply.
 /// </summary>
 async void Message(object sender,CoreWebView2WebMessageReceivedEventArgs e){if(!SameOrigin(e.Source))return;string id=null;try{var request=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(e.WebMessageAsJson);id=request.ContainsKey("id")?request["id"] as string:null;string action=request.ContainsKey("action")?request["action"] as string:null;if(string.IsNullOrEmpty(id)||id.Length>100)return;if(e.WebMessageAsJson.Length>8192)throw new Exception("Einrichtungsanfrage zu groß.");object reply;if(action=="fullscreen"){ToggleFullscreen();reply=new{fullscreen=full};}else if(action=="close"){Close();reply=new{ok=true};}else if(action=="minimize"){WindowState=FormWindowState.Minimized;reply=new{ok=true};}else if(action=="window-status"){reply=new{fullscreen=full,minimized=WindowState==FormWindowState.Minimized,width=Bounds.Width,height=Bounds.Height,border=FormBorderStyle.ToString(),data=data};}else if(action=="clipboard-image"){reply=ReadClipboardPng();}else if(action=="copy-config"){var setup=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(await Run(Path.Combine(root,"server","desktop-setup.mjs"),"status","--data-dir",data));Clipboard.SetText((string)setup["toml"]);reply=new{ok=true};}else if(action=="extension-folder"){Process.Start(new ProcessStartInfo("explorer.exe",Program.Quote(Path.Combine(root,"browser-extension"))){UseShellExecute=false});reply=new{ok=true};}else if(action=="open-codex"){OpenOfficial("https://chatgpt.com/download");reply=new{ok=true};}else{var commands=new System.Collections.Generic.Dictionary<string,string>{{"status","status"},{"register-codex","register"},{"test-mcp","test"},{"finish","finish"},{"register-browser","browser-register"}};if(!commands.ContainsKey(action??""))throw new Exception("Unbekannte Einrichtungsaktion.");if(!await setupGate.WaitAsync(0))throw new Exception("Eine Einrichtung läuft bereits.");try{reply=json.DeserializeObject(await Run(Path.Combine(root,"server","desktop-setup.mjs"),commands[action],"--data-dir",data));}finally{setupGate.Release();}}if(!IsDisposed&&web.CoreWebView2!=null)web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new{id=id,result=reply}));}catch(Exception ex){if(id!=null&&!IsDisposed&&web.CoreWebView2!=null)web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new{id=id,error=ex.Message}));}}
 internal static object ReadClipboardPng(){return ClipboardPng(Clipboard.GetDataObject());}
 /// <summary>
 /// Clipboard data in PNG format is returned unchanged if its stream is seekable, 1 to 20,000,000
 /// bytes long and starts with the PNG signature. Otherwise it falls back to a device-independent
 /// bitmap.
 /// </summary>
 internal static object ClipboardPng(IDataObject content){if(content==null)return new{ok=false};if(content.GetDataPresent("PNG",false)){using(var source=content.GetData("PNG",false) as Stream){if(source!=null&&source.CanSeek&&source.Length>0&&source.Length<=20000000){source.Position=0;using(var buffer=new MemoryStream()){source.CopyTo(buffer);byte[] png=buffer.ToArray();if(png.Length>=8&&png[0]==0x89&&png[1]==0x50&&png[2]==0x4e&&png[3]==0x47)return PngReply(png);}}}}
  // A bitmap info header is 40 bytes: size at 0, width at 4, height at 8, planes at 12, bit count
  // at 14.
  using(var dib=content.GetData(DataFormats.Dib,false) as Stream){if(dib==null||!dib.CanSeek||dib.Length<40||dib.Length>20000000)return new{ok=false};dib.Position=0;using(var buffer=new MemoryStream()){dib.CopyTo(buffer);byte[] data=buffer.ToArray();int headerSize=BitConverter.ToInt32(data,0),width=BitConverter.ToInt32(data,4),rawHeight=BitConverter.ToInt32(data,8),bits=BitConverter.ToUInt16(data,14);
   // Only uncompressed 24- or 32-bit bitmaps with one plane and no colour table are accepted, so
   // the pixels start right after the header. int.MinValue is excluded because Math.Abs would
   // overflow on it.
   if(headerSize!=40||width<=0||width>16000||rawHeight==int.MinValue||Math.Abs(rawHeight)>16000||rawHeight==0||BitConverter.ToUInt16(data,12)!=1||(bits!=24&&bits!=32)||BitConverter.ToInt32(data,16)!=0||BitConverter.ToInt32(data,32)!=0)return new{ok=false};
   // Rows are padded to 4 bytes: width 3 at 24 bits gives ((72+31)/32)*4 = 12 bytes. The pixel
   // count is capped at 64,000,000, and the buffer must hold every row.
   int height=Math.Abs(rawHeight),stride=((width*bits+31)/32)*4;if((long)width*height>64000000||headerSize+(long)stride*height>data.Length)return new{ok=false};
   // A positive height stores rows bottom-up, so output row 0 reads the last source row. The three
   // bytes of each pixel are kept in stored order, and the fourth byte of 32-bit pixels is
   // dropped. Each row is copied separately because the locked bitmap's stride can be padded
   // beyond width*3.
   using(var output=new Bitmap(width,height,PixelFormat.Format24bppRgb)){var rect=new Rectangle(0,0,width,height);var locked=output.LockBits(rect,ImageLockMode.WriteOnly,PixelFormat.Format24bppRgb);try{byte[] line=new byte[width*3];for(int row=0;row<height;row++){int source=headerSize+(rawHeight<0?row:height-1-row)*stride;for(int x=0;x<width;x++){line[x*3]=data[source+x*(bits/8)];line[x*3+1]=data[source+x*(bits/8)+1];line[x*3+2]=data[source+x*(bits/8)+2];}Marshal.Copy(line,0,IntPtr.Add(locked.Scan0,row*locked.Stride),line.Length);}}finally{output.UnlockBits(locked);}using(var png=new MemoryStream()){output.Save(png,ImageFormat.Png);return png.Length>20000000?new{ok=false}:PngReply(png.ToArray());}}}}}
 /// <summary>
 /// Wraps the bytes as a data URL that the page can use directly.
 /// </summary>
 static object PngReply(byte[] png){return new{ok=true,image="data:image/png;base64,"+Convert.ToBase64String(png)};}
 /// <summary>
 /// Only https links to a fixed list of hosts open in the default browser; anything else is dropped
 /// without a message.
 /// </summary>
 void OpenOfficial(string value){Uri uri;if(Uri.TryCreate(value,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&new[]{"welvalio.world","chatgpt.com","learn.chatgpt.com","learn.microsoft.com"}.Contains(uri.Host))Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}
 /// <summary>
 /// Entering full screen first saves the current bounds and border. WindowState is set to Normal in
 /// both directions so that the new Bounds apply to a window that is not maximized.
 /// </summary>
 void ToggleFullscreen(){if(full){FormBorderStyle=normalBorder;WindowState=FormWindowState.Normal;Bounds=normal;full=false;}else{normal=Bounds;normalBorder=FormBorderStyle;WindowState=FormWindowState.Normal;FormBorderStyle=FormBorderStyle.None;Bounds=Screen.FromControl(this).Bounds;full=true;}}
 /// <summary>
 /// The first close request is always cancelled so the busy check and the server stop can be
 /// awaited. A server start still in progress is awaited first, so that a server it starts is
 /// stopped as well. Close() then runs again with closing set and goes through. shutdownPending drops
 /// repeated requests while a shutdown is in progress. A "no" answer or a failure resets the state
 /// so the user can try to close again. Enabled is set back before the last Close(), which Mono ignores on a
 /// disabled form.
 /// </summary>
 async void OnClosing(object sender,FormClosingEventArgs e){if(closing)return;e.Cancel=true;if(shutdownPending)return;shutdownPending=true;try{if(web.CoreWebView2!=null&&await web.CoreWebView2.ExecuteScriptAsync("Boolean(window.__LORRONO_DESKTOP_BUSY__ || window.__LORRONO_DESKTOP_AGENT_BUSY__)")=="true"&&MessageBox.Show(this,"Es läuft noch ein Auftrag. LORRONO trotzdem schließen?","LORRONO",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes){shutdownPending=false;return;}Enabled=false;if(starting!=null)await Task.WhenAny(starting);if(ownsRuntime){await Run(Path.Combine(root,"scripts","cad-runtime.mjs"),"stop","--data-dir",data);ownsRuntime=false;}closing=true;Enabled=true;Close();}catch(Exception ex){shutdownPending=false;Enabled=true;MessageBox.Show(this,ex.Message,"LORRONO schließen",MessageBoxButtons.OK,MessageBoxIcon.Error);}}
}
}
