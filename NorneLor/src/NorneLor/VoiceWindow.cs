/*
 * Hosts a local web page in WebView2 that turns a customer's audio into Chinese through a
 * translation client, and connects the page's JSON messages to the clipboard, speech and a local
 * history. The constructor wires the events, Init runs when the form is shown, sets up the
 * synthesizer and browser, and navigates to the fixed page, and Message then handles each page
 * request by its type. The fields busy, voiceRequest and voiceRequestId track the one translation
 * allowed at a time, and currentPrompt tracks the one utterance whose end is reported. Cancelling
 * the lifetime token on close ends all pending work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace NorneLor {
    internal sealed class VoiceWindow : Form {
        /// <summary>
        /// The only address the page may have: Trusted compares against it exactly,
        /// NavigationStarting cancels any other target, and Init maps its host name to the assets
        /// folder.
        /// </summary>
        private const string Page="https://voice-desktop.local/voice.html";
        private readonly TranslationClient client;
        private readonly string assets;
        private readonly string profile;
        private readonly WebView2 web=new WebView2();
        private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        private SpeechSynthesizer speech;
        private Prompt currentPrompt;
        /// <summary>
        /// Stays empty when no enabled Chinese voice is installed or speech setup failed;
        /// voice-speak requests are then ignored, and the page learns this from the voice-host
        /// message.
        /// </summary>
        private string voiceName="";
        /// <summary>
        /// Set when a translation starts and cleared when it finishes or is cancelled, so a second
        /// voice-translate gets an immediate error instead of running alongside the first.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set just before the first navigation, and cleared again on close; while false, Trusted
        /// fails, so Post and Message do nothing.
        /// </summary>
        private bool ready;
        /// <summary>
        /// True between a session lock and the next unlock; while set, RestoreVoice will not show
        /// the window and page messages are dropped.
        /// </summary>
        private bool locked;
        /// <summary>
        /// The linked token source of the translation in flight, with the page id beside it that a
        /// voice-cancel must quote to stop it.
        /// </summary>
        private CancellationTokenSource voiceRequest;
        private string voiceRequestId="";
        private readonly VoiceHistory history;
        private readonly Action<string> copySink;
        /// <summary>
        /// Keeps the history load failure text; it goes out with every history snapshot and, when
        /// there is no history, as the save warning on results.
        /// </summary>
        private string historyError="";
        /// <summary>
        /// When copyForTest is given, copied text is passed to it instead of the system clipboard.
        /// </summary>
        public VoiceWindow(TranslationClient translation,string folder,string privateFolder,Action<string> copyForTest=null){
            client=translation;
            assets=folder;
            profile=privateFolder;
            Text="边聊边译 · 客户语音";
            copySink=copyForTest;
            // History is an independent, non-translation responsibility. A history
            // that cannot be read must not prevent the audio-to-Chinese path.
            try{history=new VoiceHistory(privateFolder);}catch(Exception caught){historyError=caught is InvalidOperationException?caught.Message:"语音记录暂时无法读取，本次仍可翻译。";}
            Size=new Size(880,850);MinimumSize=new Size(680,620);StartPosition=FormStartPosition.CenterParent;Icon=DesktopBrand.AppIcon;
            web.Dock=DockStyle.Fill;Controls.Add(web);
            Shown+=async (s,e)=>await Init();
            // SessionSwitch is a static event, so FormClosed removes this handler; otherwise the
            // static event would keep the closed form reachable.
            SystemEvents.SessionSwitch+=SessionChanged;
            VisibleChanged+=(s,e)=>{if(!Visible)StopSpeech();};
            // ready is cleared first so late callbacks stop posting, then lifetime is cancelled to
            // end pending requests before the speech engine and browser are disposed.
            FormClosed+=(s,e)=>{ready=false;lifetime.Cancel();StopSpeech();if(speech!=null)speech.Dispose();SystemEvents.SessionSwitch-=SessionChanged;web.Dispose();lifetime.Dispose();};
        }
        /// <summary>
        /// Does nothing while the session is locked, so a locked workstation cannot bring the
        /// window back.
        /// </summary>
        public void RestoreVoice(){if(locked)return;Show();if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();}
        private void SessionChanged(object sender,SessionSwitchEventArgs e){
            // BeginInvoke needs a window handle, so events arriving before creation or after
            // disposal are skipped.
            if(IsDisposed||!IsHandleCreated)return;
            if(e.Reason==SessionSwitchReason.SessionLock||e.Reason==SessionSwitchReason.SessionUnlock)BeginInvoke(new Action(()=>{
                locked=e.Reason==SessionSwitchReason.SessionLock;if(locked){StopSpeech();Hide();}
            }));
        }
        private bool Trusted(){return ready&&web.Source!=null&&web.Source.AbsoluteUri==Page;}
        private void Post(object value){if(!IsDisposed&&Trusted())web.CoreWebView2.PostWebMessageAsJson(Program.Json.Serialize(value));}
        private void PostHistory(){Post(new{type="voice-history",items=history==null?new object[0]:history.Snapshot(),error=historyError});}
        /// <summary>
        /// Clearing currentPrompt first makes the SpeakCompleted handler ignore the cancelled
        /// prompt, so a stopped utterance posts no speech-ended message.
        /// </summary>
        private void StopSpeech(){currentPrompt=null;if(speech!=null){try{speech.SpeakAsyncCancelAll();}catch{}}}
        private async Task Init(){
            // The completion handler compares against currentPrompt both on the raising thread and
            // again on the UI thread, because a stop or new speak may replace it in between. A
            // setup failure disposes the synthesizer and leaves speech null and voiceName empty,
            // which turns reading aloud off.
            try{speech=new SpeechSynthesizer();var voice=speech.GetInstalledVoices().FirstOrDefault(v=>v.Enabled&&v.VoiceInfo.Culture.TwoLetterISOLanguageName=="zh");if(voice!=null){voiceName=voice.VoiceInfo.Name;speech.SelectVoice(voiceName);speech.SetOutputToDefaultAudioDevice();}speech.SpeakCompleted+=(sender,completed)=>{if(completed.Prompt!=currentPrompt||IsDisposed||!IsHandleCreated)return;BeginInvoke(new Action(()=>{if(completed.Prompt!=currentPrompt||IsDisposed)return;currentPrompt=null;Post(new{type="voice-speech-ended",error=completed.Error==null?"":"中文朗读未完成，文字仍可查看。"});}));};}catch{voiceName="";if(speech!=null){speech.Dispose();speech=null;}}
            try{var environment=await CoreWebView2Environment.CreateAsync(null,profile);await web.EnsureCoreWebView2Async(environment);
                web.CoreWebView2.Settings.AreDevToolsEnabled=false;web.CoreWebView2.Settings.AreHostObjectsAllowed=false;
                web.CoreWebView2.SetVirtualHostNameToFolderMapping("voice-desktop.local",assets,CoreWebView2HostResourceAccessKind.DenyCors);
                web.CoreWebView2.NavigationStarting+=(s,e)=>{if(e.Uri!=Page)e.Cancel=true;};
                web.CoreWebView2.NewWindowRequested+=(s,e)=>{e.Handled=true;};
                web.CoreWebView2.PermissionRequested+=(s,e)=>{e.State=CoreWebView2PermissionState.Deny;};
                web.CoreWebView2.DownloadStarting+=(s,e)=>{e.Cancel=true;};
                web.CoreWebView2.WebMessageReceived+=Message;
                // After each successful load of the trusted page, asks the service for its status
                // and posts readiness and the voice name, then the history; a cancelled check
                // posts nothing, and any other failure is sent as error text with ready false.
                web.CoreWebView2.NavigationCompleted+=async(s,e)=>{if(!e.IsSuccess||!Trusted())return;bool hostReady=false;string error="";try{var status=await client.Request("/voice/status",new{},lifetime.Token);hostReady=status.ContainsKey("ready")&&Convert.ToBoolean(status["ready"]);}catch(OperationCanceledException){return;}catch(Exception caught){error=caught is InvalidOperationException?caught.Message:"语音服务检查未完成。";}Post(new{type="voice-host",ready=hostReady,voice=voiceName,error=error});PostHistory();};
                // ready must be true before Navigate so the Trusted check in NavigationCompleted
                // can pass.
                ready=true;web.CoreWebView2.Navigate(Page);
            }catch{if(!IsDisposed)MessageBox.Show(this,"客户语音窗口初始化未完成，请确认完整安装了更新包。","客户语音");}
        }
        private async void Message(object sender,CoreWebView2WebMessageReceivedEventArgs e){
            // id stays empty until a translate request passes validation, so the outer catch
            // blocks only post a result error when there is an id to address it to.
            if(!Trusted()||e.Source!=Page||locked||!Visible)return;string id="";
            try{if(e.WebMessageAsJson.Length>5_202_000)return;var value=Program.Json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson);string type=Program.Str(value,"type");
                if(type=="voice-stop"){StopSpeech();return;}
                // The fields are cleared before Cancel, so the awaiting translation sees that
                // voiceRequest has changed and posts neither a result nor a timeout error, while
                // busy is already free for a new request.
                if(type=="voice-cancel"){if(voiceRequest!=null&&Program.Str(value,"id")==voiceRequestId){var request=voiceRequest;voiceRequest=null;voiceRequestId="";busy=false;request.Cancel();}return;}
                if(type=="voice-history-list"){PostHistory();return;}
                // Clearing is refused while busy, because the running translation may save into
                // the history when it completes.
                if(type=="voice-history-clear"){if(history==null){PostHistory();return;}if(busy){Post(new{type="voice-history",items=history.Snapshot(),error="语音处理中，请完成后再清理记录。"});return;}try{history.Clear();PostHistory();}catch{Post(new{type="voice-history",items=history.Snapshot(),error="语音记录未能完整清理，请稍后重试。"});}return;}
                if(type=="voice-copy"){string text=Program.Str(value,"text");if(text.Length==0||text.Length>10000)return;try{if(copySink!=null)copySink(text);else Clipboard.SetText(text);Post(new{type="voice-copy-result",ok=true});}catch{Post(new{type="voice-copy-result",ok=false});}return;}
                // StopSpeech cancels any earlier utterance, and the new Prompt becomes
                // currentPrompt so that only its completion is reported.
                if(type=="voice-speak"){string chinese=Program.Str(value,"text");if(chinese.Length==0||chinese.Length>10000||speech==null||voiceName=="")return;StopSpeech();try{currentPrompt=speech.SpeakAsync(chinese);}catch{Post(new{type="voice-speech-ended",error="中文朗读未完成，请检查电脑声音；文字仍可查看。"});}return;}
                // The id must be 1 to 12 digits; anything else is ignored with no reply.
                if(type!="voice-translate")return;id=Program.Str(value,"id");if(!System.Text.RegularExpressions.Regex.IsMatch(id,"^[0-9]{1,12}$"))return;
                // The linked source is cancelled either by closing the window or after 85 seconds,
                // whichever comes first.
                if(busy){Post(new{type="voice-result",id=id,error="上一条语音仍在处理中，请稍后手动重试。"});return;}busy=true;using(var request=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)){voiceRequest=request;voiceRequestId=id;request.CancelAfter(85_000);
                    // The same audio and language give the same key, so a repeat is answered from
                    // the history, marked cached, without calling the service. Only a result that
                    // is still current when the await returns is posted, and only state "done" is
                    // saved. For example, 99 characters of audio or language "de" throws
                    // InvalidOperationException, and the outer catch posts its message.
                    try{string audio=Program.Str(value,"audio");string language=Program.Str(value,"language");if(audio.Length<100||audio.Length>5_120_060||!new[]{"auto","en","fr","pt","es","ar","zh"}.Contains(language))throw new InvalidOperationException("请选择有效语音和列表中的语言。");string voiceKey=VoiceHistory.Key(audio,language);var cached=history==null?null:history.Find(voiceKey);if(cached!=null){cached["cached"]=true;cached["savedLocally"]=true;Post(new{type="voice-result",id=id,result=cached});return;}var payload=new{audio,language};Post(new{type="voice-progress",id=id,message="已提交公司服务，正在识别并生成中文"});var result=await client.Request("/voice/translate",payload,request.Token);if(!request.IsCancellationRequested&&voiceRequest==request){if(history!=null&&Program.Str(result,"state")=="done"){try{history.Save(voiceKey,Program.Str(value,"name"),language,result);result["savedLocally"]=true;PostHistory();}catch{result["saveWarning"]="翻译完成，但本机记录未保存，请先复制需要的文字。";}}if(history==null)result["saveWarning"]=historyError;Post(new{type="voice-result",id=id,result=result});}}
                    catch(OperationCanceledException){if(!lifetime.IsCancellationRequested&&voiceRequest==request)Post(new{type="voice-result",id=id,error="本次语音等待超时，已停止等待。原文件保留，可手动重试。"});}finally{if(voiceRequest==request){voiceRequest=null;voiceRequestId="";busy=false;}}
                }
            }catch(OperationCanceledException){if(!lifetime.IsCancellationRequested&&id!="")Post(new{type="voice-result",id=id,error="语音请求已中断，原文件保留，请手动重试。"});}catch(Exception caught){if(id!="")Post(new{type="voice-result",id=id,error=caught is InvalidOperationException?caught.Message:"语音处理未完成，原音保留，请手动重试。"});}
        }
    }
}
