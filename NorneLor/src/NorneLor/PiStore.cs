/*
 * Holds one JSON tree of chats, country knowledge and settings, encrypted with DPAPI. The
 * constructor loads the tree or starts an empty one. Every write method first copies the tree by
 * serializing and deserializing it, then checks and edits the copy, and passes it to Commit. A
 * rejected check therefore leaves both the file and memory unchanged. Customer edits compare a
 * per-chat customerRevision, and country edits compare a store-wide countryRevision, before
 * writing. Update merges the rows and message events from the page into one chat record after
 * checking identity and ownership.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace NorneLor
{
    internal sealed class PiStore
    {
        /// <summary>
        /// Protect and Unprotect both use this entropy, so changing it makes files written earlier
        /// unreadable.
        /// </summary>
        private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("NorneLor.PI.v1");
        /// <summary>
        /// SaveCustomerFact accepts only these names as its "field".
        /// </summary>
        public static readonly string[] CustomerFields="country language company name position customer_type main_products purchase_products quantity purchase_cycle price_sensitivity quality_sensitivity delivery_sensitivity payment_preference decision_authority customer_grade historical_quotes historical_samples historical_orders recent_followup next_action".Split(' ');
        /// <summary>
        /// SaveCountryFact accepts only these names as its "field".
        /// </summary>
        public static readonly string[] CountryFields="official_languages business_languages whatsapp_usage timezones workdays religions holidays communication etiquette payment_methods incoterms ports import_practices currency exchange_risk clearance credit_risk scams procurement_channels".Split(' ');
        /// <summary>
        /// Commit refuses text longer than 2,000,000 characters, so a file written here stays well
        /// under this read limit.
        /// </summary>
        private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=4000000};
        private readonly string file;
        private Dictionary<string,object> data;
        /// <summary>
        /// A missing "enabled" key counts as enabled; when this is false, Update returns without
        /// collecting anything.
        /// </summary>
        public bool Enabled{get{return !data.ContainsKey("enabled") || Convert.ToBoolean(data["enabled"]);}}
        public PiStore(string folder)
        {
            Directory.CreateDirectory(folder); file=Path.Combine(folder,"pi-inbox.dpapi");
            if(File.Exists(file))
            {
                try{
                    // Decrypts with the same entropy and current-user scope that Commit uses.
                    string t=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),Entropy,DataProtectionScope.CurrentUser));
                    data=json.Deserialize<Dictionary<string,object>>(t);
                    // A schema other than 1, a missing key or a non-dictionary "chats" throws into
                    // the catch. The catch reports the problem and keeps the existing file; no
                    // empty store is written over it.
                    if(Convert.ToInt32(data["schema"])!=1 || !(data["chats"] is Dictionary<string,object>)) throw new Exception();
                }catch{throw new InvalidOperationException("PI聊天资料暂时无法读取，原文件已保留，请联系管理员；不会创建空资料覆盖它。");}
            }
            else data=new Dictionary<string,object>{{"schema",1},{"enabled",true},{"current",""},{"chats",new Dictionary<string,object>()}};
        }
        /// <summary>
        /// Returns "" when the key is missing or not a string, and otherwise cuts the string to max
        /// characters; a 150-character id read with max 100 keeps its first 100.
        /// </summary>
        private static string Text(IDictionary<string,object> value,string key,int max){object v;return value.TryGetValue(key,out v)&&v is string?((string)v).Substring(0,Math.Min(max,((string)v).Length)):"";}
        /// <summary>
        /// Turns null or a non-enumerable value into an empty sequence, so callers can loop without
        /// type checks.
        /// </summary>
        private static IEnumerable<object> Items(object raw){var v=raw as IEnumerable;return v!=null?v.Cast<object>():new object[0];}
        /// <summary>
        /// Writes the encrypted bytes to a .tmp file and flushes them to disk. File.Replace then
        /// swaps the .tmp file in and keeps the prior file as .previous. data is assigned last, so
        /// memory changes only after the file has been replaced.
        /// </summary>
        private void Commit(Dictionary<string,object> next){string t=json.Serialize(next);if(t.Length>2000000)throw new InvalidOperationException("PI收集资料已到本机容量上限，请先在PI工作台导出聊天资料备份，再清理已完成客户。");byte[] d=ProtectedData.Protect(Encoding.UTF8.GetBytes(t),Entropy,DataProtectionScope.CurrentUser);string tmp=file+".tmp";using(var stream=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(d,0,d.Length);stream.Flush(true);}if(File.Exists(file))File.Replace(tmp,file,file+".previous");else File.Move(tmp,file);data=next;}
        /// <summary>
        /// Toggling is committed straight away and touches neither revision counter.
        /// </summary>
        public void SetEnabled(bool enabled){var d=json.Deserialize<Dictionary<string,object>>(json.Serialize(data));d["enabled"]=enabled;Commit(d);}
        /// <summary>
        /// Clears "current" when it pointed at the removed chat; an unknown id still causes a
        /// write.
        /// </summary>
        public void Remove(string id){var d=json.Deserialize<Dictionary<string,object>>(json.Serialize(data));var c=(Dictionary<string,object>)d["chats"];c.Remove(id);if(Text(d,"current",100)==id)d["current"]="";Commit(d);}
        /// <summary>
        /// Returns the live tree rather than a copy.
        /// </summary>
        public object Snapshot(){return data;}
        public void ReloadForSync()
        {
            // Builds a second store on the same folder so the file is read again; if it cannot be
            // read, this throws and data is left as it was.
            var other=new PiStore(System.IO.Path.GetDirectoryName(file));
            data=other.data;
        }
        /// <summary>
        /// For each chat, collects the distinct "raw:" hex ids found in rows (superseded ones
        /// included) and in messageEvents. Chats with no such id are dropped from the index.
        /// </summary>
        public object CaptureIndex(){return ((Dictionary<string,object>)data["chats"]).Values.Cast<Dictionary<string,object>>().Select(c=>new{id=Text(c,"id",100),label=Text(c,"label",160),keys=c.Keys.Where(k=>k=="rows"||k=="messageEvents").SelectMany(k=>Items(c[k])).OfType<Dictionary<string,object>>().Select(r=>Text(r,"id",220)).Where(k=>Regex.IsMatch(k,"^raw:[a-f0-9]{16,64}$")).Distinct().ToArray()}).Where(c=>c.keys.Length>0).ToArray();}
        public bool ContainsChat(string id){return ((Dictionary<string,object>)data["chats"]).ContainsKey(id);}
        public object SelectedSnapshot(string id)
        {
            // An empty or unknown id returns the live tree unchanged.
            if(string.IsNullOrEmpty(id)||!ContainsChat(id))return data;
            // Sets "current" only on a copy and never commits, so the stored selection stays the
            // same.
            var d=json.Deserialize<Dictionary<string,object>>(json.Serialize(data));d["current"]=id;return d;
        }
        public void SetAssistant(string id,string industry,string phase,string stage=null)
        {
            if(!ContainsChat(id))throw new InvalidOperationException("请先打开客户聊天，收集到可靠身份后再设置。");
            if(!new[]{"auto","generic","tuktuk","nails"}.Contains(industry)||!new[]{"unmarked","open","waiting","closed","stop"}.Contains(phase))throw new InvalidOperationException("行业或跟进状态不支持。");
            var d=json.Deserialize<Dictionary<string,object>>(json.Serialize(data));var c=(Dictionary<string,object>)((Dictionary<string,object>)d["chats"])[id];
            // A null stage keeps the stored one, and an empty stored stage becomes "auto".
            string st=stage??Text(c,"assistStage",20);if(string.IsNullOrEmpty(st))st="auto";
            if(!new[]{"auto","s01","s02","s03","s04","s05","s06","s07","s08","s09","s10"}.Contains(st))throw new InvalidOperationException("销售阶段不支持，请重新选择。");
            // Nothing changes, so there is no write and no revision bump.
            if(Text(c,"assistIndustry",20)==industry&&Text(c,"assistPhase",20)==phase&&Text(c,"assistStage",20)==st)return;
            var oldStage=Text(c,"assistStage",20);if(oldStage.Length==0)oldStage="auto";
            // Only a stage change bumps customerRevision. SaveCustomerOverview also edits the
            // stage, so an editor opened before this change is rejected on its next save. Stored
            // "" and new "auto" count as equal here. checked throws once the counter reaches
            // int.MaxValue.
            if(oldStage!=st)c["customerRevision"]=checked(Revision(c,"customerRevision")+1);
            c["assistIndustry"]=industry;c["assistPhase"]=phase;c["assistStage"]=st;
            Commit(d);
        }
        /// <summary>
        /// The length limit is checked before Trim, so surrounding spaces count toward max;
        /// optional fields may be empty or blank and come back trimmed.
        /// </summary>
        private static string Strict(Dictionary<string,object> d,string key,int max,bool optional=false){object v;if(!d.TryGetValue(key,out v)||!(v is string)||((string)v).Length>max||(!optional&&string.IsNullOrWhiteSpace((string)v)))throw new InvalidOperationException("资料字段为空或过长："+key);return ((string)v).Trim();}
        private static int Revision(Dictionary<string,object> d,string key)
        {
            // A chat or store that has never been edited starts at revision 0.
            if(!d.ContainsKey(key))return 0;
            return Convert.ToInt32(d[key]);
        }
        /// <summary>
        /// Looks for the message id in both rows and messageEvents; Update uses it to stop one raw
        /// message from belonging to two chats.
        /// </summary>
        private static bool HasMessage(Dictionary<string,object> chat,string id){return new[]{"rows","messageEvents"}.Any(k=>chat.ContainsKey(k)&&Items(chat[k]).OfType<Dictionary<string,object>>().Any(r=>Text(r,"id",220)==id));}
        public static int OverviewRevision(Dictionary<string,object> request)
        {
            object raw;
            // The value must already be a boxed int of 0 or more; a numeric string or any other
            // number type is rejected.
            if(!request.TryGetValue("expected",out raw)||!(raw is int)||(int)raw<0)throw new InvalidOperationException("客户资料版本无效，请重新打开编辑。");
            return (int)raw;
        }
        public void SaveCustomerOverview(string id,Dictionary<string,object> item,int expected)
        {
            // Refusing int.MaxValue keeps the later expected+1 from overflowing.
            if(expected<0||expected==int.MaxValue)throw new InvalidOperationException("客户资料版本无效。");
            if(!ContainsChat(id))throw new InvalidOperationException("请先读取这位客户，不能写入其他客户。");
            // Any key outside these five rejects the whole item.
            if(item==null||item.Keys.Any(k=>!new[]{"field","value","source","mode","note"}.Contains(k)))throw new InvalidOperationException("客户资料格式不正确。");
            var field=Strict(item,"field",40);if(!new[]{"added_at","contact_phone","name","country","needs","last_contact_at","sales_stage"}.Contains(field))throw new InvalidOperationException("客户字段不支持。");
            var mode=Strict(item,"mode",10);if(mode!="manual"&&mode!="auto")throw new InvalidOperationException("客户资料保存方式不支持。");
            // Sets the length limit for each field: phone 64, name 160, country 100, timestamps
            // 40, stage 10, and needs 1200.
            int max=field=="contact_phone"?64:field=="name"?160:field=="country"?100:((field=="added_at"||field=="last_contact_at")?40:field=="sales_stage"?10:1200);
            // Value and source may be empty, but a manual save must give a source.
            var value=Strict(item,"value",max,true);var source=Strict(item,"source",500,true);if(mode=="manual"&&source.Length==0)throw new InvalidOperationException("请填写人工确认依据。");
            if(field!="needs"&&item.ContainsKey("note"))throw new InvalidOperationException("仅客户需求支持独立补充。");
            // A note is kept only for a manual "needs" save; an auto "needs" save with a note
            // passes the check above, but the note is ignored.
            string note=mode=="manual"&&field=="needs"&&item.ContainsKey("note")?Strict(item,"note",600,true):null;
            if(mode=="manual"&&value.Length>0&&(field=="added_at"||field=="last_contact_at")){
                var formats=new[]{"yyyy-MM-dd'T'HH:mm:ssK","yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK","yyyy-MM-dd'T'HH:mmK"};
                // The regex demands a date, a time and an explicit zone before parsing, so a bare
                // date or a time without a zone fails. The result is stored as UTC round-trip
                // text; for example, 09:30+02:00 becomes 07:30 with a Z suffix.
                DateTimeOffset parsed;if(!Regex.IsMatch(value,@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}(?::\d{2}(?:\.\d{1,7})?)?(?:Z|[+-]\d{2}:\d{2})$")||!DateTimeOffset.TryParseExact(value,formats,CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed))throw new InvalidOperationException("日期需要有效的完整日期、时间和时区。");value=parsed.ToUniversalTime().ToString("o");
                }
            // Counts digits after removing spaces, brackets and dashes; fewer than 7 or more than
            // 15 fails.
            if(mode=="manual"&&field=="contact_phone"&&value.Length>0&&(!Regex.IsMatch(value,@"^\+?[0-9][0-9 ()-]*[0-9]$")||Regex.Replace(value,@"\D","").Length<7||Regex.Replace(value,@"\D","").Length>15))throw new InvalidOperationException("请填写完整电话号码。");
            // An auto save of sales_stage skips this check and resets the stage to "auto".
            if(field=="sales_stage"&&mode=="manual"&&!new[]{"s01","s02","s03","s04","s05","s06","s07","s08","s09","s10"}.Contains(value))throw new InvalidOperationException("请选择十个销售阶段之一，或恢复自动识别。");
            var d=json.Deserialize<Dictionary<string,object>>(json.Serialize(data));var chat=(Dictionary<string,object>)((Dictionary<string,object>)d["chats"])[id];
            // The revision is compared on the fresh copy; a mismatch throws before anything is
            // changed.
            if(Revision(chat,"customerRevision")!=expected)throw new InvalidOperationException("此客户资料已更新，请重新打开资料编辑后合并；原记录保留。");
            var facts=chat.ContainsKey("customerFacts")?(Dictionary<string,object>)chat["customerFacts"]:new Dictionary<string,object>();
            // Captures the prior value for history before any change. For sales_stage it reads
            // assistStage, since that value is not kept in facts.
            object before=field=="sales_stage"?Text(chat,"assistStage",20):(facts.ContainsKey(field)?facts[field]:null),beforeNote=facts.ContainsKey("needs_note")?facts["needs_note"]:null;
            string now=DateTime.UtcNow.ToString("o");
            // Auto mode removes a manual fact so it no longer overrides; for sales_stage it sets
            // "auto".
            if(field=="sales_stage")chat["assistStage"]=mode=="auto"?"auto":value;
            else if(mode=="auto")facts.Remove(field);else facts[field]=new Dictionary<string,object>{{"value",value},{"source",source},{"updated",now}};
            if(note!=null)facts["needs_note"]=new Dictionary<string,object>{{"value",note},{"source",source},{"updated",now}};
            // The next revision is expected+1, not the stored value plus 1; the two are equal
            // after the check above.
            chat["customerFacts"]=facts;chat["customerRevision"]=expected+1;
            var history=chat.ContainsKey("customerOverviewHistory")?Items(chat["customerOverviewHistory"]).ToList():new List<object>();
            // The history entry records before/after and note before/after, and the note values
            // are filled only for "needs".
            history.Add(new Dictionary<string,object>{{"field",field},{"mode",mode},{"before",before},{"after",field=="sales_stage"?Text(chat,"assistStage",20):(facts.ContainsKey(field)?facts[field]:null)},{"note_before",field=="needs"?beforeNote:null},{"note_after",field=="needs"&&facts.ContainsKey("needs_note")?facts["needs_note"]:null},{"source",source},{"updated",now},{"revision",expected+1}});
            // Keeps only the newest 100 history entries; with 101, the oldest is dropped.
            chat["customerOverviewHistory"]=history.Skip(Math.Max(0,history.Count-100)).ToArray();
            Commit(d);
        }
        /// <summary>
        /// Shares customerRevision with SaveCustomerOverview and stage changes, so an edit through
        /// any of these makes the others' open copies stale.
        /// </summary>
        public void SaveCustomerFact(string id,Dictionary<string,object> item,int expected)
        {
            if(!ContainsChat(id))throw new InvalidOperationException("请先读取这位客户，不能写入其他客户。");
            var field=Strict(item,"field",80);if(!CustomerFields.Contains(field))throw new InvalidOperationException("客户字段不支持。");
            var value=Strict(item,"value",1200,true);var source=Strict(item,"source",500,true);
            // An empty value removes the fact and needs no source; a non-empty value needs one.
            if(value.Length>0&&source.Length==0)throw new InvalidOperationException("请填写确认依据，例如聊天日期或报价/订单编号。");
            var d=json.Deserialize<Dictionary<string,object>>(json.Serialize(data));var chat=(Dictionary<string,object>)((Dictionary<string,object>)d["chats"])[id];
            if(Revision(chat,"customerRevision")!=expected)throw new InvalidOperationException("此客户资料已更新，请重新打开资料编辑后合并；原记录保留。");
            var facts=chat.ContainsKey("customerFacts")?(Dictionary<string,object>)chat["customerFacts"]:new Dictionary<string,object>();
            if(value.Length==0)facts.Remove(field);else facts[field]=new Dictionary<string,object>{{"value",value},{"source",source},{"updated",DateTime.UtcNow.ToString("o")}};
            chat["customerFacts"]=facts;chat["customerRevision"]=expected+1;
            Commit(d);
        }
        public void SaveCountryFact(Dictionary<string,object> item,int expected)
        {
            var country=Strict(item,"country",100);var field=Strict(item,"field",80);
            if(!CountryFields.Contains(field))throw new InvalidOperationException("国家资料字段不支持。");
            var value=Strict(item,"value",1200,true);var source=Strict(item,"source",500,true);var scope=Strict(item,"scope",300,true);
            var asOf=Strict(item,"as_of",10,true);var reviewBy=Strict(item,"review_by",10,true);
            if(value.Length>0){
                if(source.Length==0||scope.Length==0)throw new InvalidOperationException("国家资料需要来源及适用范围，不能把全国印象套到客户。");
                // Both dates must be yyyy-MM-dd, and as_of may be at most one day after today
                // (UTC). review_by must fall between as_of and as_of plus 90 days for the risk,
                // clearance, scam and holiday fields, or plus 366 days for other fields. For
                // example, holidays with review_by 91 days after as_of fails.
                if(!DateTime.TryParseExact(asOf,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var from)||!DateTime.TryParseExact(reviewBy,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var to)||from.Date>DateTime.UtcNow.Date.AddDays(1)||to<from||to>from.AddDays(new[]{"exchange_risk","credit_risk","clearance","scams","holidays"}.Contains(field)?90:366))throw new InvalidOperationException("请填写有效的资料日期及复核日期；风险/清关/节日最长90天，其他最长一年。");
            }
            // The countryRevision is one counter for the whole store, so an edit to any country
            // makes every open country editor stale.
            var d=json.Deserialize<Dictionary<string,object>>(json.Serialize(data));if(Revision(d,"countryRevision")!=expected)throw new InvalidOperationException("国家知识库已有更新，请重新打开后合并。");
            var known=d.ContainsKey("countryKnowledge")?(Dictionary<string,object>)d["countryKnowledge"]:new Dictionary<string,object>();
            // Country keys ignore case; only adding a new country counts toward the 250 limit.
            var key=country.ToLowerInvariant();if(!known.ContainsKey(key)&&known.Count>=250)throw new InvalidOperationException("国家资料已到250条，请先备份整理。");
            // The display name comes from the first save and later saves keep it.
            var entry=known.ContainsKey(key)?(Dictionary<string,object>)known[key]:new Dictionary<string,object>{{"name",country},{"fields",new Dictionary<string,object>()}};
            var fields=(Dictionary<string,object>)entry["fields"];
            if(value.Length==0)fields.Remove(field);else fields[field]=new Dictionary<string,object>{{"value",value},{"source",source},{"scope",scope},{"as_of",asOf},{"review_by",reviewBy},{"updated",DateTime.UtcNow.ToString("o")}};
            known[key]=entry;d["countryKnowledge"]=known;d["countryRevision"]=expected+1;Commit(d);
        }
        public void Update(Dictionary<string,object> chat,object incoming)
        {
            if(!Enabled)return;
            // Accepts a local_ hex id or a digits@domain WhatsApp id; any other id throws before
            // anything is read.
            string id=Text(chat,"id",100);bool synthetic=Regex.IsMatch(id,"^local_[a-f0-9]{16,64}$");
            if(!synthetic&&!Regex.IsMatch(id,"^[0-9]{5,20}@(c\\.us|s\\.whatsapp\\.net|lid)$"))throw new InvalidOperationException("当前聊天缺少可靠客户标识，暂不自动收集。");
            var d=json.Deserialize<Dictionary<string,object>>(json.Serialize(data));var chats=(Dictionary<string,object>)d["chats"];
            // The 200-chat limit applies only to new chats.
            if(!chats.ContainsKey(id)&&chats.Count>=200)throw new InvalidOperationException("PI客户资料已到200位，请备份后清理已完成客户。");
            var c=chats.ContainsKey(id)?(Dictionary<string,object>)chats[id]:new Dictionary<string,object>{{"id",id},{"rows",new object[0]}};
            // A new chat or a switch of "current" forces a write even if no rows arrive.
            var rows=Items(c["rows"]).Cast<Dictionary<string,object>>().ToList();bool changed=!chats.ContainsKey(id)||Text(d,"current",100)!=id;
            // Looks at no more than the first 35 incoming items.
            foreach(var raw in Items(incoming).Cast<object>().Take(35))
            {
                var r=raw as Dictionary<string,object>;if(r==null)continue;
                var mid=Text(r,"id",220);var body=Text(r,"text",6000);var role=Text(r,"role",10);
                var isRawId=Regex.IsMatch(mid,"^raw:[a-f0-9]{16,64}$");
                if(isRawId)
                {
                    if(role!="in"&&role!="out")continue;
                    // A raw id already held by another chat stops the whole update, not just this
                    // row.
                    if(chats.Any(c2=>c2.Key!=id&&HasMessage((Dictionary<string,object>)c2.Value,mid)))throw new InvalidOperationException("这条消息已属于另一份客户资料，请重新识别；原跟进状态已保留。");
                }
                else{
                    if(synthetic)continue;
                    // Non-raw ids must carry this chat's id after true_ or false_. A true_ prefix
                    // must have role "out" and a false_ prefix role "in", so other rows are
                    // skipped.
                    if(!(mid.StartsWith("true_"+id+"_")||mid.StartsWith("false_"+id+"_")))continue;
                    if(role!=(mid.StartsWith("true_")?"out":"in"))continue;
                }
                if(body.Length==0)continue;
                // Skips a row whose id and text already match an active row.
                if(rows.Any(x=>Text(x,"id",250)==mid&&Text(x,"text",6000)==body&&(!x.ContainsKey("superseded")||!Convert.ToBoolean(x["superseded"]))))continue;
                // 同一条WhatsApp将本地气泡与其raw键升级后，替换旧行，
                // 不将重复副本的语义证据一直追加到上限。
                foreach(var old in rows.Where(x=>Text(x,"id",250)==mid).ToArray())old["superseded"]=true;
                rows.Add(new Dictionary<string,object>{{"id",mid},{"text",body},{"role",role},{"time",Text(r,"time",200)},{"updated",DateTime.UtcNow.ToString("o")},{"superseded",false}});changed=true;
            }
            // A synthetic chat must end up with at least one row, or it is not saved.
            if(synthetic&&rows.Count==0)throw new InvalidOperationException("请让该客户的一条文字消息显示在当前聊天中，再重新识别。");
            // Superseded rows count toward the 600-row limit too.
            if(rows.Count>600)throw new InvalidOperationException("这位客户已收集600条相关文字，请备份并清理后再收集。");
            if(chat.ContainsKey("events")){
                if(!(chat["events"] is IList))throw new InvalidOperationException("消息时间记录格式不正确。");
                var incomingEvents=Items(chat["events"]).ToList();
                // Unlike rows, a single bad event rejects the whole update.
                if(incomingEvents.Count>100)throw new InvalidOperationException("本次消息时间记录过多，原资料保留。");
                var events=c.ContainsKey("messageEvents")?Items(c["messageEvents"]).Cast<Dictionary<string,object>>().ToList():new List<Dictionary<string,object>>();
                foreach(var raw in incomingEvents){
                    var e=raw as Dictionary<string,object>;
                    if(e==null||e.Keys.Any(k=>!new[]{"id","role","time","kind"}.Contains(k)))throw new InvalidOperationException("消息时间记录格式不正确。");
                    var mid=Strict(e,"id",220);var role=Strict(e,"role",10);var msgTime=Strict(e,"time",200,true);var kind=Strict(e,"kind",20);
                    if(!new[]{"text","image","video","audio","document"}.Contains(kind)||!new[]{"in","out"}.Contains(role))throw new InvalidOperationException("消息时间记录类型不支持。");
                    if(Regex.IsMatch(mid,"^raw:[a-f0-9]{16,64}$")){if(chats.Any(k=>k.Key!=id&&HasMessage((Dictionary<string,object>)k.Value,mid)))throw new InvalidOperationException("这条消息已属于另一份客户资料，请重新识别；原记录保留。");}
                    else if(synthetic||(!(mid.StartsWith("true_"+id+"_")||mid.StartsWith("false_"+id+"_"))||role!=(mid.StartsWith("true_")?"out":"in")))throw new InvalidOperationException("消息时间记录不属于当前客户。");
                    var old=events.FirstOrDefault(r=>Text(r,"id",220)==mid);
                    // An event with a known id is replaced only when its role, time or kind
                    // differs.
                    if(old==null||Text(old,"role",10)!=role||Text(old,"time",200)!=msgTime||Text(old,"kind",20)!=kind){
                        if(old!=null)events.Remove(old);
                        events.Add(new Dictionary<string,object>{{"id",mid},{"role",role},{"time",msgTime},{"kind",kind}});changed=true;
                    }
                }
                if(events.Count>1000)throw new InvalidOperationException("这位客户已收集1000条消息时间记录，请先备份整理。");
                if(events.Count>0)c["messageEvents"]=events;
            }
            // 上方资料头是当前页面的快照。仅在已成功保存本次推送后才记录身份；
            // 不要在校验失败前改写原有聊天显示的名称。
            string label=Text(chat,"label",160);if(Text(c,"label",160)!=label)changed=true;
            // Identical rows, events and label cause no write, so "seen" keeps its old value.
            if(!changed)return;
            // Label, rows, seen time and the current selection are written only after every check
            // above has passed.
            c["label"]=label;c["rows"]=rows;c["seen"]=DateTime.UtcNow.ToString("o");chats[id]=c;d["current"]=id;
            Commit(d);
        }
    }
}
