/*
 * Hosts a local web page in WebView2, served from the assets folder under a virtual host name, and
 * relays JSON messages between that page and the knowledge store, the translation client and an
 * optional chat-fill callback. The page sends requests tagged with a request id. Received handles
 * each one by type and usually answers with a knowledge-result that carries the same id and either
 * a payload or an error text. Post sends nothing until Init has set ready and the view is showing
 * the page. A generation in progress is tied to a shared cancellation source, which is cancelled
 * and replaced when the window hides or the page asks to cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace NorneLor {
sealed class KnowledgeWindow : Form {
 const string Page = "https://knowledge-desktop.local/knowledge-v2.html";
 readonly WebView2 web = new WebView2();
 readonly KnowledgeDock dock;
 readonly string assets, profile;
 readonly KnowledgeStore store;
 readonly TranslationClient translator;
 readonly Action changed;
 readonly Func<string,string,Task<string>> input;
 bool ready, closing, locked;
 CancellationTokenSource cancel = new CancellationTokenSource();
 public KnowledgeWindow(string folder,string privateFolder,KnowledgeStore source,TranslationClient client,Action updated,Func<string,string,Task<string>> fill=null){
  input=fill;assets=folder;profile=privateFolder;store=source;translator=client;changed=updated;Text="边聊边译 | 常用语与百问百答";Size=new Size(520,800);MinimumSize=new Size(250,480);
  dock=new KnowledgeDock(this,(m,t)=>Post(new{type="knowledge-window-state",mode=m,text=t}));StartPosition=FormStartPosition.CenterParent;Icon=DesktopBrand.AppIcon;web.Dock=DockStyle.Fill;Controls.Add(web);
  // The owner is passed to the dock and then cleared. Under Mono it stays: Mono's Windows Forms
  // moves a shown form whose owner is cleared under its hidden parking window, where it is never
  // seen. Init runs again on a later show only if it failed before setting ready.
  Shown+=async(s,e)=>{if(Owner!=null){dock.SetDefaultOwner(Owner);if(Type.GetType("Mono.Runtime")==null)Owner=null;}if(ready)return;await Init();};
  // A user close only hides the window. Shutdown sets closing so that its Close goes through, and
  // other close reasons also proceed.
  FormClosing+=(s,e)=>{if(!closing&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;dock.Suspend();Hide();}};
  // The token source is replaced rather than reused because a cancelled source cannot be reset. A
  // generate request awaiting the old token sees it cancelled and stays silent, since this message
  // already tells the page.
  VisibleChanged+=(s,e)=>{if(!Visible){cancel.Cancel();cancel.Dispose();cancel=new CancellationTokenSource();Post(new{type="knowledge-interrupted"});}};
  SystemEvents.SessionSwitch+=SessionChanged;
  FormClosed+=(s,e)=>{dock.Dispose();cancel.Cancel();SystemEvents.SessionSwitch-=SessionChanged;web.Dispose();};
 }
 /// <summary>
 /// SystemEvents can raise this off the UI thread, so the work is marshalled with BeginInvoke. The
 /// guard avoids calling BeginInvoke before the handle exists. Unlock only clears the flag and does
 /// not reshow the window.
 /// </summary>
 void SessionChanged(object s,SessionSwitchEventArgs e){if(IsDisposed||!IsHandleCreated)return;if(e.Reason==SessionSwitchReason.SessionLock||e.Reason==SessionSwitchReason.SessionUnlock)BeginInvoke(new Action(()=>{locked=e.Reason==SessionSwitchReason.SessionLock;if(locked){dock.Suspend();Hide();}}));}
 /// <summary>
 /// Does nothing while locked. It re-sends the current revision so the page can tell whether it
 /// needs fresh data.
 /// </summary>
 public void Restore(){if(locked)return;Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;dock.OpenRight();Activate();Post(new{type="knowledge-index-changed",revision=store.Revision});}
 public void AssignmentsChanged(){Post(new{type="knowledge-assignments",revision=store.Revision,assignments=store.Snapshot()["assignments"]});}
 public void DataChanged(){Post(new{type="knowledge-index-changed",revision=store.Revision});}
 /// <summary>
 /// An uninitialised window never blocks exit. If the page lacks the hook, the optional call yields
 /// undefined, which Boolean turns into false. Any script failure also counts as false.
 /// </summary>
 public async Task<bool> CanAccountExit(){if(IsDisposed||!ready)return true;try{var value=await web.CoreWebView2.ExecuteScriptAsync("Boolean(globalThis.__BLY_CAN_ACCOUNT_EXIT__?.())");return value=="true";}catch{return false;}}
 public void Shutdown(){closing=true;Close();}
 /// <summary>
 /// Messages are dropped silently when the view isn't ready or has left the page. The
 /// 12,000,000-character limit matches the size check on incoming messages.
 /// </summary>
 void Post(object value){if(ready&&!IsDisposed&&web.Source!=null&&web.Source.AbsoluteUri==Page)web.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer{MaxJsonLength=12000000}.Serialize(value));}
 async Task Init(){
  // The browser profile lives in its own private folder. The host name maps only to the assets
  // folder.
  try{var env=await CoreWebView2Environment.CreateAsync(null,profile);await web.EnsureCoreWebView2Async(env);web.CoreWebView2.Settings.AreDevToolsEnabled=false;web.CoreWebView2.Settings.AreHostObjectsAllowed=false;web.CoreWebView2.SetVirtualHostNameToFolderMapping("knowledge-desktop.local",assets,CoreWebView2HostResourceAccessKind.DenyCors);
   // Only the exact page URL may load. Popups are marked handled, so no window opens.
   web.CoreWebView2.NavigationStarting+=(s,e)=>{if(e.Uri!=Page)e.Cancel=true;};web.CoreWebView2.NewWindowRequested+=(s,e)=>{e.Handled=true;};
   web.CoreWebView2.PermissionRequested+=(s,e)=>{e.State=CoreWebView2PermissionState.Deny;};
   // The handler is attached and ready is set before navigating, so the page's first
   // knowledge-ready message is not lost. If any step throws, ready stays false.
   web.CoreWebView2.WebMessageReceived+=Received;ready=true;web.CoreWebView2.Navigate(Page);
  }catch{MessageBox.Show(this,"知识库窗口未打开，请完整安装新版文件。","品类百问百答");}
 }
 /// <summary>
 /// Messages are ignored if they come from another origin, arrive while locked or hidden, or are
 /// too large. request is declared outside the try so both catch blocks can echo it.
 /// </summary>
 async void Received(object sender,CoreWebView2WebMessageReceivedEventArgs e){if(!ready||e.Source!=Page||locked||!Visible||e.WebMessageAsJson.Length>12000000)return;string request="";
  try{var ser=new JavaScriptSerializer{MaxJsonLength=12000000};var v=ser.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson);request=Program.Str(v,"request");string type=Program.Str(v,"type");
   if(type=="knowledge-window"){dock.Change(Program.Str(v,"mode"));Post(new{type="knowledge-result",request=request,mode=dock.Mode});return;}
   if(type=="knowledge-asset"){Post(new{type="knowledge-result",request=request,asset=store.Files.Command(v)});return;}
   // The callback receives the type and a JSON string and returns JSON. An "error" key in that
   // JSON becomes the message shown on the page.
   if(type=="knowledge-preview"){if(input==null||!dock.TargetsOwner)throw new InvalidOperationException("请从对应客户聊天打开百问百答后准备发送。");var preview=await input(type,ser.Serialize(store.PreviewPayload(v)));var value=ser.Deserialize<Dictionary<string,object>>(preview);
    if(value==null||value.ContainsKey("error"))throw new InvalidOperationException(value==null?"聊天窗口未就绪。":Program.Str(value,"error"));
    Post(new{type="knowledge-result",request=request,preview=value});return;}
   if(type=="knowledge-target"||type=="knowledge-fill"){if(input==null||!dock.TargetsOwner)throw new InvalidOperationException("当前跟随的是外部窗口；请从对应比特聊天顶部打开品类百问百答后填入。");string payload="";
    // A fill proceeds only if the page's revision equals the store's, the entry exists, its status
    // is confirmed, its source_revision equals the category's material_revision and its missing
    // list is empty. For example, a page revision of 7 against a store revision of 8 is rejected.
    if(type=="knowledge-fill"){if(Convert.ToInt32(v["revision"])!=store.Revision)throw new InvalidOperationException("条目已变化，请重新打开知识库后核对。");var c=store.Category(Program.Str(v,"category"));var q=c==null?null:KnowledgeStore.Rows(c["questions"]).FirstOrDefault(x=>Program.Str(x,"id")==Program.Str(v,"entry"));if(q==null||Program.Str(q,"status")!="confirmed"||Convert.ToInt32(q["source_revision"])!=Convert.ToInt32(c["material_revision"])||q.ContainsKey("missing")&&Enumerable.Any(Enumerable.Cast<object>((System.Collections.IEnumerable)q["missing"])))throw new InvalidOperationException("此条尚未确认或资料已变化，请先核对。");payload=ser.Serialize(new{text=Program.Str(q,"answer"),token=Program.Str(v,"token")});}
    // For knowledge-target the payload stays empty. A fill reply without "ok" is treated as
    // failed.
    var result=await input(type,payload);var value=ser.Deserialize<Dictionary<string,object>>(result);if(value==null)throw new InvalidOperationException("请先打开客户聊天。");if(type=="knowledge-fill"&&!value.ContainsKey("ok"))throw new InvalidOperationException(Program.Str(value,"error"));Post(new{type="knowledge-result",request=request,target=value});return;}
   if(type=="knowledge-copy"){string text=Program.Str(v,"text");if(string.IsNullOrWhiteSpace(text)||text.Length>5000)throw new InvalidOperationException("复制内容为空或超长。");Clipboard.SetText(text);Post(new{type="knowledge-result",request=request});return;}
   if(type=="knowledge-ready"){Post(new{type="knowledge-data",data=store.Snapshot()});return;}
   // The store receives the page's revision with the data. The changed callback runs before the
   // new revision is posted back.
   if(type=="knowledge-save"){store.Save(v["data"] as Dictionary<string,object>,Convert.ToInt32(v["revision"]));changed();Post(new{type="knowledge-result",request=request,revision=store.Revision});return;}
   // The exported JSON has an empty assignments object and is written as UTF-8 without a BOM.
   // Cancelling the dialog is reported as cancelled=true, not as an error.
   if(type=="knowledge-export"){using(var d=new SaveFileDialog(){FileName="品类百问百答-"+DateTime.Now.ToString("yyyyMMdd")+".json",Filter="知识库JSON|*.json",OverwritePrompt=true}){if(d.ShowDialog(this)!=DialogResult.OK){Post(new{type="knowledge-result",request=request,cancelled=true});return;}var snapshot=store.Snapshot();snapshot["assignments"]=new Dictionary<string,object>();System.IO.File.WriteAllText(d.FileName,ser.Serialize(snapshot),new System.Text.UTF8Encoding(false));}Post(new{type="knowledge-result",request=request});return;}
   // The token is captured before the await, so replacing the source later still cancels this
   // request. The revision is checked on both sides of the network call: if it was 5 and a save
   // during the call made it 6, the result is refused.
   if(type=="knowledge-generate"){int version=Convert.ToInt32(v["revision"]);if(version!=store.Revision)throw new InvalidOperationException("资料已变更，请先保存后重新生成。");var ids=Enumerable.Cast<object>((System.Collections.IEnumerable)v["ids"]).Select(x=>Convert.ToString(x)).ToArray();var payload=store.Generate(Program.Str(v,"category"),ids);var token=cancel.Token;var data=await translator.Request("/knowledge/generate",payload,token);if(token.IsCancellationRequested)return;if(store.Revision!=version)throw new InvalidOperationException("生成期间资料发生变化，本批结果未覆盖你的编辑。");Post(new{type="knowledge-result",request=request,result=data,revision=version});return;}
   // No reply is posted here. The pending generate request reports through its own handler.
   if(type=="knowledge-cancel"){cancel.Cancel();cancel.Dispose();cancel=new CancellationTokenSource();return;}
  }catch(OperationCanceledException){Post(new{type="knowledge-result",request=request,error="已停止本批生成；之前已保存的答案保留。"});}
  catch(Exception x){Post(new{type="knowledge-result",request=request,error=x is InvalidOperationException?x.Message:"知识库操作未完成，原资料保留，请重试。"});}
 }
}
}
