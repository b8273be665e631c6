/*
 * Copies a knowledge document and moves every question's attachments to or from the account,
 * returning the copy with rewritten attachment lists. Run walks the questions and passes each
 * reference to Upload or Download. Those two call the server only through Send, and they record
 * each confirmed step in the encrypted map. Every step runs Check before it has side effects, and
 * every map change is followed by Save. The latest progress snapshot is shared with Busy. The
 * transfer semaphore rejects a second Run while one is active.
 */
namespace NorneLor {
using System; using System.Collections.Generic; using System.Linq; using System.IO; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Security.Cryptography;
internal sealed class AccountAssets {
    /// <summary>
    /// Same compares records on these keys only. Each key must exist in both records, and the
    /// string forms of the values must be equal.
    /// </summary>
    static readonly string[] fields=new[] {"name","mime","size","sha256","chunks"};
    readonly KnowledgeFiles files; readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=20000000};
    /// <summary>
    /// Performs one server call for an action body and returns the reply. Send adds per-request
    /// timeouts around it.
    /// </summary>
    readonly string mapFile; readonly Func<Dictionary<string,object>,CancellationToken,Task<Dictionary<string,object>>> request;
    /// <summary>
    /// Check calls guard on every step, so any exception it throws aborts the current transfer.
    /// </summary>
    readonly Action guard; readonly int requestTimeoutMs; readonly int operationTimeoutMs;
    /// <summary>
    /// Map keys pair the two sides. "local:&lt;local id&gt;" holds the remote record plus its
    /// entry, "remote:&lt;remote id&gt;" holds the matching local metadata, and "pending:&lt;local
    /// id&gt;" holds resumable upload state. The semaphore has one slot, which Run claims without
    /// waiting.
    /// </summary>
    Dictionary<string,object> map; readonly SemaphoreSlim transfer=new SemaphoreSlim(1,1);
    /// <summary>
    /// Last progress snapshot, read by Busy and cleared when Run ends.
    /// </summary>
    Dictionary<string,object> latest;
    public AccountAssets(string profile,string user,KnowledgeFiles files,Func<Dictionary<string,object>,CancellationToken,Task<Dictionary<string,object>>> request,Action guard,int requestTimeoutMs=65000,int operationTimeoutMs=240000) {
        if(request==null || guard==null)throw new ArgumentNullException();
        if(requestTimeoutMs<1 || operationTimeoutMs<1)throw new ArgumentOutOfRangeException("timeout");
        this.files=files;this.request=request;this.guard=guard;this.requestTimeoutMs=requestTimeoutMs;this.operationTimeoutMs=operationTimeoutMs;
        // The user name is restricted to letters, digits, underscore and hyphen because it becomes
        // part of the map file name.
        if(!Regex.IsMatch(user,"^[A-Za-z0-9_-]{1,100}$"))throw new InvalidOperationException("session_changed");
        mapFile=Path.Combine(profile,"account-sync",user+"-assets.dpapi");
        // A missing file starts an empty map. An existing file is decrypted with the same purpose
        // string that Save uses.
        map=File.Exists(mapFile)?json.Deserialize<Dictionary<string,object>>(AccountLocal.Read(mapFile,"NorneLor.AccountAssets.v1")):new Dictionary<string,object>();
    }
    /// <summary>
    /// A JSON round trip gives a deep copy, so stored map entries and returned records never share
    /// nested dictionaries.
    /// </summary>
    Dictionary<string,object> Copy(Dictionary<string,object> v){return json.Deserialize<Dictionary<string,object>>(json.Serialize(v));}
    static string S(Dictionary<string,object> v,string key){return Program.Str(v,key);}
    /// <summary>
    /// Throws OperationCanceledException once the caller cancels or the operation time limit
    /// passes, then lets guard veto.
    /// </summary>
    void Check(Operation op){op.Stop.Token.ThrowIfCancellationRequested();guard();}
    /// <summary>
    /// Check runs first, so nothing is written after cancellation, even though the in-memory map
    /// may already have changed.
    /// </summary>
    void Save(Operation op){Check(op);AccountLocal.Write(mapFile,json.Serialize(map),"NorneLor.AccountAssets.v1");}
    /// <summary>
    /// Example: size 1024 on one side and "1024" on the other both convert to "1024", so they
    /// match. A missing "chunks" key on either side makes the result false.
    /// </summary>
    static bool Same(Dictionary<string,object> a,Dictionary<string,object> b){return fields.All(k=>a.ContainsKey(k)&&b.ContainsKey(k)&&Convert.ToString(a[k])==Convert.ToString(b[k]));}
    /// <summary>
    /// Hashes the JSON array [category, phrase] with SHA-256 and writes it as lowercase hex without
    /// hyphens. That gives 64 characters, which fits the entry pattern checked elsewhere.
    /// </summary>
    string Entry(string category,string phrase){using(var h=SHA256.Create()){return BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(json.Serialize(new[]{category,phrase})))).Replace("-","").ToLowerInvariant();}}
    /// <summary>
    /// Bytes are estimated from chunk count and capped at Size. Example: Size 500000 with 2 chunks
    /// done gives 393216, and 3 chunks gives 589824, capped to 500000. The callback receives a
    /// copy, and Check runs after it so a cancellation raised inside the callback takes effect
    /// immediately.
    /// </summary>
    void Report(Operation op,string action,string state="running"){Check(op);var p=new Dictionary<string,object>{{"phase",op.Phase},{"action",action},{"state",state},{"name",op.Name},{"size",op.Size},{"bytes",Math.Min(op.Size,op.Completed*(long)KnowledgeFiles.ChunkSize)},{"completedChunks",op.Completed},{"chunks",op.Chunks},{"fileIndex",op.FileIndex},{"fileCount",op.FileCount}};latest=p;if(op.Progress!=null)op.Progress(new Dictionary<string,object>(p));Check(op);}
    /// <summary>
    /// Resets the per-file counters from the reference metadata. Its size and chunks must convert
    /// to int.
    /// </summary>
    void FileProgress(Operation op,Dictionary<string,object> meta){Check(op);op.FileIndex++;op.Size=Convert.ToInt32(meta["size"]);op.Chunks=Convert.ToInt32(meta["chunks"]);op.Completed=0;op.Name=S(meta,"name");Report(op,"start","running");}
    /// <summary>
    /// Without a snapshot the generic busy message is used. Otherwise the message quotes the file
    /// and chunk counters from the last report.
    /// </summary>
    string Busy(){var p=latest;return p==null?"附件正在同步，请等待当前任务结束或取消后重试；原资料保留。":"附件正在同步（第"+p["fileIndex"]+"/"+p["fileCount"]+"个，"+p["completedChunks"]+"/"+p["chunks"]+"块），请等待当前任务结束或取消后重试；原资料保留。";}
    /// <summary>
    /// Holds the state for one Run. Stop is linked to the caller's token and also cancels itself
    /// after the operation time limit.
    /// </summary>
    sealed class Operation:IDisposable {
        internal readonly CancellationToken Caller; internal readonly CancellationTokenSource Stop; internal readonly Action<Dictionary<string,object>> Progress;
        internal readonly string Phase;
        internal int FileIndex; internal int FileCount; internal int Completed; internal int Chunks; internal int Size; internal string Name="";
        internal Operation(CancellationToken caller,int timeout,string phase,Action<Dictionary<string,object>> progress){Caller=caller;Stop=CancellationTokenSource.CreateLinkedTokenSource(caller);Stop.CancelAfter(timeout);Phase=phase;Progress=progress;}
        public void Dispose(){Stop.Dispose();}
    }
    /// <summary>
    /// Reading Exception marks an abandoned request's failure as observed, so a task left running
    /// after a timeout does not surface an unobserved-task exception.
    /// </summary>
    static void Observe(Task task){task.ContinueWith(t=>{var ignored=t.Exception;},CancellationToken.None,TaskContinuationOptions.OnlyOnFaulted,TaskScheduler.Default);}
    static string RequestTimeout(Operation op){return op.Phase=="upload"?"附件上传请求超时，已确认分块已保存；原资料保留，请重试继续。":"附件下载请求超时，原资料保留；稍后可重新下载。";}
    /// <summary>
    /// Races the request against a completion source that fires when the per-request token cancels.
    /// That token fires on the request timeout or when the operation stops. Check sorts out the two
    /// cases: a stopped operation becomes OperationCanceledException, and a request timeout alone
    /// becomes the phase-specific message. A request that loses the race keeps running in the
    /// background.
    /// </summary>
    async Task<Dictionary<string,object>> Send(Operation op,Dictionary<string,object> body){
        Check(op);Report(op,S(body,"action"),"running");
        using(var call=CancellationTokenSource.CreateLinkedTokenSource(op.Stop.Token)){
            call.CancelAfter(requestTimeoutMs);
            var ct=call.Token;
            var cancelled=new TaskCompletionSource<bool>();
            using(ct.Register(()=>cancelled.TrySetResult(true))){
                var task=Task.Run(()=>{ct.ThrowIfCancellationRequested();return request(body,ct);},ct);Observe(task);
                var first=await Task.WhenAny(task,cancelled.Task);
                if(!ReferenceEquals(first,task)){Check(op);throw new InvalidOperationException(RequestTimeout(op));}
                Check(op);
                // A result that arrives after the token fired is still treated as a timeout.
                if(ct.IsCancellationRequested)throw new InvalidOperationException(RequestTimeout(op));
                var result=await task;Check(op);return result;
            }
        }
    }
    /// <summary>
    /// With no pending record or no next_chunk value, the result is 0. Example: with 4 chunks, "4"
    /// means every chunk was confirmed so the loop is skipped, while "5", "-1" or "x" throw.
    /// </summary>
    int Next(Dictionary<string,object> pending,int chunks){
        object raw; int value=0;
        if(pending!=null && pending.TryGetValue("next_chunk",out raw) && (!int.TryParse(Convert.ToString(raw),out value) || value<0 || value>chunks))throw new InvalidOperationException("附件断点记录无效，原资料保留，请核对后重试。");
        return value;
    }
    async Task<Dictionary<string,object>> Upload(Operation op,Dictionary<string,object> local,string entry){
        string localKey="local:"+S(local,"id");string pendingKey="pending:"+S(local,"id");object raw;
        // When the map holds a committed record with unchanged metadata, it is returned without
        // any server call.
        if(map.TryGetValue(localKey,out raw)){var cached=raw as Dictionary<string,object>;if(cached!=null && Same(cached,local)){op.Completed=op.Chunks;Report(op,"cached","running");return Copy(cached);}}
        Check(op);
        // Re-reads the stored file's metadata so a file that changed since the reference was made
        // is not uploaded.
        var current=files.Meta(S(local,"id"));if(!Same(current,local))throw new InvalidOperationException("本机附件已变化，原内容保留。");
        Dictionary<string,object> pending=map.TryGetValue(pendingKey,out raw)?raw as Dictionary<string,object>:null;
        // Resumes only from a matching pending record with a well-formed entry. The saved entry
        // replaces the computed one so the resumed upload stays under its original entry.
        if(pending!=null && Same(pending,local) && Regex.IsMatch(S(pending,"entry"),"^[a-f0-9]{64}$"))entry=S(pending,"entry");else pending=null;
        int nextIndex=Next(pending,op.Chunks);op.Completed=nextIndex;
        var remote=await Send(op,new Dictionary<string,object>{{"action","list"},{"entry",entry}});
        // If the server already lists an asset matching the local metadata, begin, chunks and
        // commit are all skipped.
        var existing=KnowledgeStore.Rows(remote["assets"]).FirstOrDefault(x=>Same(x,local));
        if(existing==null){
            var id=pending==null?"":S(pending,"id");if(id.Length>0 && !Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new InvalidOperationException("附件断点编号无效，原资料保留。");
            if(id.Length==0){
                // The request id is generated and saved before begin is sent, so a retry after a
                // lost begin reply reuses the same id.
                var reqId=pending==null?"":S(pending,"request_id");if(reqId.Length==0){reqId=Guid.NewGuid().ToString("N");pending=Copy(local);pending["id"]="";pending["entry"]=entry;pending["request_id"]=reqId;pending["next_chunk"]=0;Check(op);map[pendingKey]=pending;Save(op);}
                try{
                    var begin=await Send(op,new Dictionary<string,object>{{"action","begin"},{"entry",entry},{"request_id",reqId},{"name",local["name"]},{"mime",local["mime"]},{"size",local["size"]}});
                    id=S((Dictionary<string,object>)begin["asset"],"id");
                }catch(InvalidOperationException exception){if(exception.Message=="asset_not_found"){Check(op);map.Remove(pendingKey);Save(op);}throw;}
                if(!Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new InvalidOperationException("附件上传编号无效。");
                // Once begin returns a valid server id, the pending record is rewritten with
                // next_chunk 0 and sending starts from chunk 0.
                pending=Copy(local);pending["id"]=id;pending["entry"]=entry;pending["request_id"]=reqId;pending["next_chunk"]=0;nextIndex=0;Check(op);map[pendingKey]=pending;Save(op);
            }
            // Each confirmation must echo the asset id and chunk index. next_chunk is saved after
            // every confirmed chunk, so a retry continues after the last one the server accepted.
            for(int index=nextIndex;index<op.Chunks;index++){
                Check(op);var chunk=files.Read(S(local,"id"),index);
                Dictionary<string,object> confirm;
                try{
                    confirm=await Send(op,new Dictionary<string,object>{{"action","chunk"},{"entry",entry},{"asset",id},{"index",index},{"data",chunk["data"]}});
                }catch(InvalidOperationException exception){if(exception.Message=="asset_not_found"){Check(op);map.Remove(pendingKey);Save(op);}throw;}
                var confirmed=(Dictionary<string,object>)confirm["asset"];
                if(S(confirmed,"id")!=id || !confirmed.ContainsKey("index") || Convert.ToInt32(confirmed["index"])!=index)throw new InvalidOperationException("附件上传分块确认不匹配，原资料保留。");
                Check(op);pending["next_chunk"]=index+1;map[pendingKey]=pending;Save(op);op.Completed=index+1;Report(op,"chunk","running");
            }
            Dictionary<string,object> commit;
            // asset_incomplete resets next_chunk to 0 so the next retry resends every chunk.
            // asset_not_found discards the upload.
            try{commit=await Send(op,new Dictionary<string,object>{{"action","commit"},{"entry",entry},{"asset",id},{"sha256",local["sha256"]}});}catch(InvalidOperationException exception){if(exception.Message=="asset_not_found"){Check(op);map.Remove(pendingKey);Save(op);}else if(exception.Message=="asset_incomplete"){Check(op);pending["next_chunk"]=0;map[pendingKey]=pending;Save(op);}throw;}
            existing=(Dictionary<string,object>)commit["asset"];
        }
        // Both the listed asset and the committed asset must match the local metadata before
        // anything is recorded.
        if(!Same(existing,local))throw new InvalidOperationException("云端附件校验不一致，原内容保留。");
        Check(op);var entryRecord=Copy(existing);entryRecord["entry"]=entry;
        // Replaces the pending state with the two-way mapping in a single Save.
        map.Remove(pendingKey);map[localKey]=entryRecord;map["remote:"+S(entryRecord,"id")]=Copy(local);Save(op);
        op.Completed=op.Chunks;Report(op,"committed","running");
        return Copy(entryRecord);
    }
    async Task<Dictionary<string,object>> Download(Operation op,Dictionary<string,object> remote){
        string id=S(remote,"id");string entry=S(remote,"entry");
        // Both the entry and the asset id must be well formed before any request is sent.
        if(!Regex.IsMatch(entry,"^[a-f0-9]{64}$")||!Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new InvalidOperationException("云端附件引用无效。");
        object raw;
        if(map.TryGetValue("remote:"+id,out raw)){
            var cached=raw as Dictionary<string,object>;
            if(cached!=null && Same(cached,remote)){
                // The cached local copy counts only if its current metadata still matches. A Meta
                // failure with InvalidOperationException means it must be downloaded again.
                bool valid=false;try{Check(op);valid=Same(files.Meta(S(cached,"id")),remote);}catch(InvalidOperationException){}
                Check(op);if(valid){op.Completed=op.Chunks;Report(op,"cached","running");return Copy(cached);}
            }
        }
        var meta=await Send(op,new Dictionary<string,object>{{"action","meta"},{"entry",entry},{"asset",id}});
        // Fresh server metadata must still match the reference, otherwise nothing is written
        // locally.
        var confirmed=(Dictionary<string,object>)meta["asset"];if(!Same(confirmed,remote))throw new InvalidOperationException("云端附件已变化，未覆盖本机。");
        // Starts a new local asset. Its id is used for the chunks, the commit, and the cancel on
        // failure.
        Check(op);var local=files.Command(new Dictionary<string,object>{{"action","begin"},{"name",confirmed["name"]},{"mime",confirmed["mime"]},{"size",confirmed["size"]}});string localId=S(local,"id");
        try{
            for(int index=0;index<Convert.ToInt32(confirmed["chunks"]);index++){
                Check(op);var item=await Send(op,new Dictionary<string,object>{{"action","read"},{"entry",entry},{"asset",id},{"index",index}});
                // Every chunk reply must carry the requested asset id and index.
                var asset=(Dictionary<string,object>)item["asset"];if(S(asset,"id")!=id || Convert.ToInt32(asset["index"])!=index)throw new InvalidOperationException("云端附件分块不匹配。");
                Check(op);files.Command(new Dictionary<string,object>{{"action","chunk"},{"asset",localId},{"index",index},{"data",asset["data"]}});
                op.Completed=index+1;Report(op,"chunk","running");
            }
            Check(op);var committed=files.Command(new Dictionary<string,object>{{"action","commit"},{"asset",localId},{"sha256",confirmed["sha256"]}});
            // The local commit result must match the remote reference before the mapping is saved.
            if(!Same(committed,remote))throw new InvalidOperationException("附件下载校验不一致。");
            Check(op);map["remote:"+id]=Copy(committed);map["local:"+localId]=Copy(remote);Save(op);
            Report(op,"committed","running");return committed;
        }catch{try{files.Command(new Dictionary<string,object>{{"action","cancel"},{"asset",localId}});}catch{}throw;}
    }
    public Task<Dictionary<string,object>> Export(Dictionary<string,object> snapshot){return Export(snapshot,CancellationToken.None,null);}
    public Task<Dictionary<string,object>> Import(Dictionary<string,object> portable){return Import(portable,CancellationToken.None,null);}
    public Task<Dictionary<string,object>> Export(Dictionary<string,object> snapshot,CancellationToken token,Action<Dictionary<string,object>> progress=null){return Run(snapshot,false,token,progress);}
    public Task<Dictionary<string,object>> Import(Dictionary<string,object> portable,CancellationToken token,Action<Dictionary<string,object>> progress=null){return Run(portable,true,token,progress);}
    async Task<Dictionary<string,object>> Run(Dictionary<string,object> document,bool importing,CancellationToken token,Action<Dictionary<string,object>> progress){
        // Cancellation and guard are checked before the slot is claimed, so a rejected call leaves
        // the semaphore untouched.
        token.ThrowIfCancellationRequested();guard();
        // Waiting zero milliseconds means a busy transfer fails at once with the progress-aware
        // message.
        if(!await transfer.WaitAsync(0))throw new InvalidOperationException(Busy());
        using(var op=new Operation(token,operationTimeoutMs,importing?"download":"upload",progress)){
            try{
                Check(op);
                // Works on a copy, so the caller's document is never changed, even on failure.
                var copy=Copy(document);var knowledge=(Dictionary<string,object>)copy["knowledge"];
                var questions=KnowledgeStore.Rows(knowledge["categories"]).SelectMany(cat=>KnowledgeStore.Rows(cat["questions"]).Select(q=>new{cat,q})).ToArray();
                // The first pass counts files for progress. For imports it also validates every
                // entry before anything is downloaded.
                foreach(var item in questions){
                    var references=importing?(item.q.ContainsKey("publicAttachments")?KnowledgeFiles.References(new Dictionary<string,object>{{"attachments",item.q["publicAttachments"]}}):new Dictionary<string,object>[0]):KnowledgeFiles.References(item.q);
                    op.FileCount+=references.Length;
                    if(importing)foreach(var reference in references)if(!Regex.IsMatch(S(reference,"entry"),"^[a-f0-9]{64}$"))throw new InvalidOperationException("云端附件引用无效。");
                }
                foreach(var item in questions){
                    // Imports read publicAttachments, and exports read the question's local
                    // attachment references.
                    var old=importing?(item.q.ContainsKey("publicAttachments")?KnowledgeStore.Rows(item.q["publicAttachments"]):Enumerable.Empty<Dictionary<string,object>>()):KnowledgeFiles.References(item.q);
                    var result=new List<Dictionary<string,object>>();
                    foreach(var meta in old){
                        FileProgress(op,meta);
                        result.Add(importing?await Download(op,meta):await Upload(op,meta,Entry(S(item.cat,"id"),S(item.q,"id"))));
                    }
                    // Import fills attachments with the local records. Export removes local
                    // attachments and writes publicAttachments only when at least one was
                    // uploaded.
                    if(importing)item.q["attachments"]=result.ToArray(); else{item.q.Remove("attachments");if(result.Count>0)item.q["publicAttachments"]=result.ToArray();else item.q.Remove("publicAttachments");}
                }
                // The completed report is sent only when there were files to transfer.
                Check(op);if(op.FileCount>0)Report(op,"done","completed");return copy;
            }catch(OperationCanceledException){if(token.IsCancellationRequested)throw;throw new InvalidOperationException(importing?"附件下载达到本次时间上限，原资料保留；稍后可重新下载。":"附件上传达到本次时间上限，已确认分块已保存；原资料保留，重试将继续。");}finally{latest=null;transfer.Release();}
        }
    }
}
}
