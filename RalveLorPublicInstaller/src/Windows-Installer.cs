/*
 * Installs an embedded zip package into a per-user, content-addressed version folder and offers a
 * form and a self-test entry point around it. The package is read from the assembly's resources
 * and passed to Install. Install checks every entry, stages and verifies the files, and then moves
 * them into place. The form then adds a desktop shortcut and checks for the WebView2 runtime. The
 * self-test runs the same Install path against a scratch folder and records the results as JSON
 * instead of showing the form.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Web.Script.Serialization; using System.Windows.Forms;
namespace RalveLorPublicInstaller {
 internal static class Package {
  internal const string Executable="边聊边译手机号账号版.exe";
  internal const string RuntimeUrl="https://developer.microsoft.com/en-us/microsoft-edge/webview2/";
  /// <summary>
  /// Returns the SHA-256 digest as 64 lowercase hex characters, so digests can be compared as
  /// strings.
  /// </summary>
  static string Hash(byte[] data){using(SHA256 sha=SHA256.Create())return string.Concat(sha.ComputeHash(data).Select(v=>v.ToString("x2")));}
  internal static byte[] Payload(){using(var input=Assembly.GetExecutingAssembly().GetManifestResourceStream("RalveLorPublic.Payload.zip"))using(var output=new MemoryStream()){input.CopyTo(output);return output.ToArray();}}
  internal static string Install(byte[] zipBytes,string root){
   // The folder name comes from the first 12 hex digits of the package hash, so identical package
   // bytes always map to the same folder. The dictionary is case-insensitive, so entries that
   // differ only in case count as duplicates.
   root=Path.GetFullPath(root);string version="0.1.15-"+Hash(zipBytes).Substring(0,12);string versions=Path.Combine(root,"versions");string target=Path.Combine(versions,version);var files=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
   // Directory entries (empty or ending in a separator) are skipped. For example, "../escape.txt"
   // becomes "..\escape.txt" and its ".." segment is rejected. A doubled separator yields an empty
   // segment and is rejected too. Size limits use each entry's declared length before it is read,
   // and the bytes actually read must then match that length.
   using(var zip=new ZipArchive(new MemoryStream(zipBytes),ZipArchiveMode.Read)){long total=0;foreach(var entry in zip.Entries){var path=entry.FullName.Replace('/',Path.DirectorySeparatorChar);if(string.IsNullOrEmpty(path)||path.EndsWith("\\"))continue;if(Path.IsPathRooted(path)||path.Contains(":")||path.Split('\\').Any(p=>p==".."||p=="."||p.Length==0)||files.ContainsKey(path))throw new InvalidOperationException("安装包路径无效，未安装。");var extension=Path.GetExtension(path).ToLowerInvariant();if(extension==".dpapi"||path.IndexOf("private-profile",StringComparison.OrdinalIgnoreCase)>=0||path.IndexOf("backend-session",StringComparison.OrdinalIgnoreCase)>=0)throw new InvalidOperationException("安装包包含不应分发的运行资料，未安装。");total+=entry.Length;if(entry.Length>128L*1024*1024||total>512L*1024*1024)throw new InvalidOperationException("安装包容量异常。");using(var stream=entry.Open())using(var output=new MemoryStream()){stream.CopyTo(output);if(output.Length!=entry.Length)throw new InvalidOperationException("安装包长度校验失败。");files.Add(path,output.ToArray());}}}
   // Both required names must sit at the archive root, because keys are relative paths.
   if(!files.ContainsKey(Executable)||!files.ContainsKey("public-build.json"))throw new InvalidOperationException("安装包不完整。");
   // If an existing folder holds every packaged file with a matching hash, nothing is written and
   // its executable is returned. Otherwise a random 8-hex suffix gives a fresh folder, so a
   // modified install is left in place.
   if(Directory.Exists(target)){if(files.All(p=>File.Exists(Path.Combine(target,p.Key))&&Hash(File.ReadAllBytes(Path.Combine(target,p.Key)))==Hash(p.Value)))return Path.Combine(target,Executable);target+="-"+Guid.NewGuid().ToString("N").Substring(0,8);}
   // Both paths must resolve strictly inside root, which was normalised by GetFullPath above.
   var staging=Path.Combine(versions,"staging-"+Guid.NewGuid().ToString("N"));if(!Path.GetFullPath(staging).StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!Path.GetFullPath(target).StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("安装位置无效。");Directory.CreateDirectory(staging);
   // CreateNew throws rather than overwrite an existing file. Each file is flushed to disk, read
   // back and compared by hash.
   foreach(var file in files){var target_file=Path.GetFullPath(Path.Combine(staging,file.Key));if(!target_file.StartsWith(staging+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("安装包路径越界。");Directory.CreateDirectory(Path.GetDirectoryName(target_file));using(var output=new FileStream(target_file,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(file.Value,0,file.Value.Length);output.Flush(true);}if(Hash(File.ReadAllBytes(target_file))!=Hash(file.Value))throw new InvalidOperationException("安装文件校验失败。");}
   // The staged tree appears under the target name in one rename only after every file has been
   // verified. If an earlier step throws, the target is never created.
   Directory.Move(staging,target);return Path.Combine(target,Executable);
  }
  /// <summary>
  /// Uses the WScript.Shell COM object (or the stand-in type of that name built in elsewhere than
  /// Windows) through late binding to write a desktop .lnk. The ",0"
  /// suffix selects the executable's first icon. Both COM objects are released even if a step
  /// fails.
  /// </summary>
  internal static void Shortcut(string executable){var shellType=Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell");object shell=Activator.CreateInstance(shellType),link=null;try{link=shell.GetType().InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"边聊边译-手机号账号版.lnk")});var linkType=link.GetType();linkType.InvokeMember("TargetPath",BindingFlags.SetProperty,null,link,new object[]{executable});linkType.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,link,new object[]{Path.GetDirectoryName(executable)});linkType.InvokeMember("IconLocation",BindingFlags.SetProperty,null,link,new object[]{executable+",0"});linkType.InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);}finally{if(link!=null&&Marshal.IsComObject(link))Marshal.FinalReleaseComObject(link);if(Marshal.IsComObject(shell))Marshal.FinalReleaseComObject(shell);}}
  /// <summary>
  /// Loads WebView2 Core from the install folder and asks for the available browser version with a
  /// null path. A non-empty version means the runtime is present, and any failure, such as a
  /// missing DLL or runtime, reports false.
  /// </summary>
  internal static bool HasRuntime(string installed){
   try{var runtime=Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(installed),"Microsoft.Web.WebView2.Core.dll"));var environment=runtime.GetType("Microsoft.Web.WebView2.Core.CoreWebView2Environment");var method=environment.GetMethod("GetAvailableBrowserVersionString",new Type[]{typeof(string)});return !string.IsNullOrEmpty(Convert.ToString(method.Invoke(null,new object[]{null})));}
   catch{return false;}
  }
 }
 /// <summary>Small native installer with a real Windows run-entry and no admin or credential writes.</summary>
 sealed class Installer:Form{
  /// <summary>
  /// executable is set only by a successful install and is read later by the open button.
  /// </summary>
  string executable;Label note=new Label();Button install=new Button(),open=new Button(),runtime=new Button();
  /// <summary>
  /// The install handler disables its button while running. Package errors carry their own messages
  /// and are shown as is, while any other exception gets a generic message. In both cases the
  /// button is re-enabled for a retry. After success, only one of the open and runtime buttons is
  /// shown, depending on the runtime check.
  /// </summary>
  internal Installer(){Text="边聊边译 · Windows 电脑版 0.1.15";Size=new System.Drawing.Size(540,320);MinimumSize=MaximumSize=Size;StartPosition=FormStartPosition.CenterScreen;Font=new System.Drawing.Font("Microsoft YaHei UI",10f);var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),FlowDirection=FlowDirection.TopDown,WrapContents=false};Controls.Add(layout);layout.Controls.Add(new Label{Text="安装独立手机号账号版",Font=new System.Drawing.Font(Font.FontFamily,17,System.Drawing.FontStyle.Bold),AutoSize=true});note.Text="用手机号登录，在 WhatsApp 聊天里看中文对照。用中文写回复，译成外语，核对后发送。";note.MaximumSize=new System.Drawing.Size(475,0);note.AutoSize=true;layout.Controls.Add(note);install.Text="一键安装";install.AutoSize=true;open.Text="打开账号版";open.AutoSize=true;open.Visible=false;runtime.Text="打开微软官方WebView2安装页";runtime.AutoSize=true;runtime.Visible=false;layout.Controls.Add(install);layout.Controls.Add(open);layout.Controls.Add(runtime);install.Click+=delegate{install.Enabled=false;try{var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","RalveLorPublicAccount");executable=Package.Install(Package.Payload(),root);Package.Shortcut(executable);var runtimeReady=Package.HasRuntime(executable);note.Text=runtimeReady?"安装完成，已创建桌面入口。保存并退出正在运行的旧账号版后，打开新入口；原账号资料保留。":"客户端已安装并创建桌面入口。此电脑还需安装微软WebView2 Runtime；从下面官方页面安装后，再打开桌面入口。";open.Visible=runtimeReady;runtime.Visible=!runtimeReady;install.Text="已安装";}catch(Exception ex){note.Text=ex is InvalidOperationException?ex.Message:"安装未完成，现有版本与账号资料保留。请关闭本安装器后重试。";install.Enabled=true;}};open.Click+=delegate{Process.Start(new ProcessStartInfo(executable){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(executable)});Close();};runtime.Click+=delegate{Process.Start(new ProcessStartInfo(Package.RuntimeUrl){UseShellExecute=true});};}
 }
 static class Entry {
  /// <summary>
  /// Counts passed checks and is written to the results file as "passed".
  /// </summary>
  static int assertions;
  /// <summary>
  /// Throws with the check's name on failure, so the first failing check becomes the reported
  /// error.
  /// </summary>
  static void Check(bool value,string name){if(!value)throw new Exception(name);assertions++;}
  /// <summary>
  /// Builds a one-entry archive. The archive is disposed before ToArray so its central directory is
  /// already in the buffer.
  /// </summary>
  static byte[] BadZip(string entry){using(var buffer=new MemoryStream()){using(var zip=new ZipArchive(buffer,ZipArchiveMode.Create,true))using(var writer=new StreamWriter(zip.CreateEntry(entry).Open()))writer.Write("bad");return buffer.ToArray();}}
  [STAThread]static void Main(string[] args){
   // Runs only with exactly two arguments. Reinstalling the same payload must return the same
   // path. Overwriting the executable must then force a new folder and keep the altered file. Each
   // bad path is rejected by a different rule: ".." segment, drive colon, and private-data name.
   // Any failure sets exit code 1, and the results file is still written.
   if(args.Length==2&&args[0]=="--self-test"){var resultDir=Path.GetFullPath(args[1]);Directory.CreateDirectory(resultDir);string error=null;bool hasRuntime=false;try{var payload=Package.Payload();var root=Path.Combine(resultDir,"isolated-install");var first=Package.Install(payload,root);Check(File.Exists(first),"bundled client extracted");Check(File.Exists(Path.Combine(Path.GetDirectoryName(first),"assets","knowledge-v2.html")),"full knowledge UI included");Check(File.Exists(Path.Combine(Path.GetDirectoryName(first),"assets","pi-workbench.html")),"original PI UI included");Check(Package.Install(payload,root)==first,"idempotent candidate reinstall");Check(!Directory.GetFiles(root,"*.dpapi",SearchOption.AllDirectories).Any(),"no credentials bundled");hasRuntime=Package.HasRuntime(first);var sentinel=Path.Combine(resultDir,"business-sentinel.txt");File.WriteAllText(sentinel,"keep");File.WriteAllText(first,"altered fixture");var safe=Package.Install(payload,root);Check(safe!=first&&File.ReadAllText(first)=="altered fixture","modified old install preserved");Check(File.ReadAllText(sentinel)=="keep","unrelated business data untouched");foreach(var unsafePath in new[]{"../escape.txt","C:/escape.txt","private-profile/key.dpapi"}){var rejected=false;try{Package.Install(BadZip(unsafePath),root);}catch(InvalidOperationException){rejected=true;}Check(rejected,"unsafe bundle rejected");}Check(!File.Exists(Path.Combine(resultDir,"escape.txt")),"no path traversal write");}catch(Exception ex){error=ex.ToString();Environment.ExitCode=1;}File.WriteAllText(Path.Combine(resultDir,"installer-results.json"),new JavaScriptSerializer().Serialize(new{passed=assertions,failure=error,realUserInstall=false,shortcutCreated=false,runtimeInstalled=false,runtimeDetected=hasRuntime,networkUsed=false}));Console.WriteLine(error ?? "PASS "+assertions);return;}
   // Without the self-test arguments, the installer form runs on the STA thread marked above.
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Installer());
  }
 }
}
