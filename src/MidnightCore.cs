/*
 * Moves a game client's working player.dat between named character profiles. Store reads
 * launcher.json, creates the client and Characters folders, copies a profile's player.dat into the
 * client folder before a launch (Prepare), and copies it back after the launch (End, Backup). A
 * session.json journal, written by Prepare and Started, marks a launch in progress. If a run ends
 * without End, Recover uses that journal to save the working file to its owner. Backup keeps
 * hashed, timestamped history per profile and can queue Base64 copies in an Outbox folder, which
 * UploadPending posts using a token protected with DPAPI. Disk supplies atomic writes, name and
 * path checks and bounded reads, and Net limits URLs to HTTPS or loopback HTTP.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace Midnight {
public class Hotkey { public string Key="F5", Command="#help"; }
/// <summary>
/// Settings stored as launcher.json; Store writes these initial values when that file does not
/// exist yet.
/// </summary>
public class Config {
 public string LauncherManifestUrl="", RegistrationUrl="";
 public string ShardHost="127.0.0.1"; public int ShardPort=2590,ShardIndex=1; public bool AutoSelectShard=true,Music=true,Sound=true,FrameOverlay=true;
 /// <summary>
 /// A relative ClientDirectory is resolved against Store.Root in the constructor.
 /// </summary>
 public string ManifestUrl="", BackupUrl="", ClientDirectory="Client", MonitorDevice=""; public Hotkey[] Hotkeys={new Hotkey(),new Hotkey{Key="F6",Command="#lockdown"},new Hotkey{Key="F7",Command="#release"}}; public bool UseGameFont=true; public int GameHeightTrim=10; public bool Artwork=true;
 public bool OpenChatFirst=false, AutoFillPath=true; public int CharacterDelayMs=2;
}
/// <summary>
/// Download rejects a file whose byte count differs from size or whose hash differs from sha256,
/// compared in lowercase.
/// </summary>
public class Entry { public string path; public long size; public string sha256; }
public class Manifest { public string version, baseUrl; public Entry[] files; }
public class ProfileInfo { public string name, shard, created; }
public class Session { public string Character; public int Pid; public long Started; }
public class QueuedProfile { public string character, shard; }
public class Transaction { public string Folder; public Entry[] Files; public string[] Existing; }
public static class Disk {
 /// <summary>
 /// The limit is raised because outbox entries hold a Base64 player.dat of up to 16 MiB, which is
 /// about 21.3 MiB before JSON overhead.
 /// </summary>
 public static JavaScriptSerializer Json = new JavaScriptSerializer{MaxJsonLength=24*1024*1024};
 /// <summary>
 /// Produces 64 lowercase hex characters without dashes, so results compare directly with stored
 /// text and manifest values.
 /// </summary>
 public static string Hash(byte[] b){using(var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 public static string HashFile(string p){using(var f=File.OpenRead(p))using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// Writes to a uniquely named temp file beside the target, flushes it to disk, then replaces or
 /// moves it into place, so readers see either the old or the new content. Keeping the temp file in
 /// the same folder keeps the Replace or Move on one volume.
 /// </summary>
 public static void Atomic(string p,byte[] b){Directory.CreateDirectory(Path.GetDirectoryName(p));string t=p+"."+Guid.NewGuid().ToString("N")+".tmp";using(var f=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}if(File.Exists(p))File.Replace(t,p,null);else File.Move(t,p);}
 public static void Save(string p,object o){Atomic(p,Encoding.UTF8.GetBytes(Json.Serialize(o)));}
 public static T Load<T>(string p){return Json.Deserialize<T>(File.ReadAllText(p));}
 /// <summary>
 /// Trims the name, then requires a letter or digit first and 1–32 characters in total. Device
 /// names such as "nul" are rejected because the name becomes a folder name; for example, "  Bob "
 /// returns "Bob".
 /// </summary>
 public static string SafeName(string n){n=(n??"").Trim(); if(!Regex.IsMatch(n,@"^[A-Za-z0-9][A-Za-z0-9 _'-]{0,31}$") || Regex.IsMatch(n,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",RegexOptions.IgnoreCase)) throw new IOException("Use a character name of 1–32 letters, numbers, spaces, apostrophes or hyphens."); return n;}
 /// <summary>
 /// rel must use '/' separators; backslashes, colons, a leading slash, dot segments, trailing dots
 /// or spaces and device names (with or without an extension) are refused. The full path must start
 /// with root plus a separator, so a sibling such as "Client2" does not pass for "Client". The loop
 /// then walks up to and including root itself (length bounded.Length-1) and rejects any existing
 /// component that is a reparse point.
 /// </summary>
 public static string Under(string root,string rel){if(string.IsNullOrWhiteSpace(rel)||rel.Contains("\\")||rel.Contains(":")||rel.StartsWith("/"))throw new IOException("Unsafe relative path.");foreach(string part in rel.Split('/'))if(part=="."||part==".."||!Regex.IsMatch(part,@"^[A-Za-z0-9_. -]+$")||part.EndsWith(".")||part.EndsWith(" ")||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)",RegexOptions.IgnoreCase))throw new IOException("Unsafe path component.");string f=Path.GetFullPath(Path.Combine(root,rel.Replace('/',Path.DirectorySeparatorChar)));string r=Path.GetFullPath(root);string bounded=r.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!f.StartsWith(bounded,StringComparison.OrdinalIgnoreCase))throw new IOException("Path escapes client directory.");string cur=f;while(cur!=null && cur.Length>=bounded.Length-1){if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException("Links/junctions are not allowed in managed paths.");cur=Path.GetDirectoryName(cur);}return f;}
 /// <summary>
 /// FileShare.Read makes the open fail while another handle holds write access. Sizes from 1 byte
 /// to 16 MiB are accepted, and Read is repeated until the buffer is full because a single call may
 /// return fewer bytes.
 /// </summary>
 public static byte[] StableDat(string p){using(var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read)){if(f.Length==0||f.Length>16*1024*1024)throw new IOException("player.dat is empty or unexpectedly large; previous backups retained.");var b=new byte[(int)f.Length];int o=0;while(o<b.Length){int n=f.Read(b,o,b.Length-o);if(n==0)throw new EndOfStreamException();o+=n;}return b;}}
 /// <summary>
 /// Enumerates lazily and depth first, each folder's files before its subfolders, so a link error
 /// surfaces partway through iteration; each subfolder is checked when the recursion enters it.
 /// </summary>
 public static IEnumerable<string> Files(string root){if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new IOException("Managed directory is a link.");foreach(string f in Directory.GetFiles(root)){if((File.GetAttributes(f)&FileAttributes.ReparsePoint)!=0)throw new IOException("Managed file is a link.");yield return f;}foreach(string d in Directory.GetDirectories(root)) foreach(string f in Files(d)) yield return f;}
}
public class Store {
 public readonly string Root, Client, Characters; public Config Config; public Action<string> Log;
 /// <summary>
 /// On first run the default Config is saved, so later edits to launcher.json take effect on the
 /// next construction.
 /// </summary>
 public Store(string root,Action<string> log){Root=Path.GetFullPath(root);Log=log;string c=Path.Combine(Root,"launcher.json");Config=File.Exists(c)?Disk.Load<Config>(c):new Config();if(!File.Exists(c))Disk.Save(c,Config);Client=Path.GetFullPath(Path.IsPathRooted(Config.ClientDirectory)?Config.ClientDirectory:Path.Combine(Root,Config.ClientDirectory));Characters=Path.Combine(Root,"Characters");Directory.CreateDirectory(Client);Directory.CreateDirectory(Characters);}
 public string Shard{get{return Config.ShardHost+":"+Config.ShardPort;}}
 /// <summary>
 /// session.json exists only from Prepare until End or Recover removes it.
 /// </summary>
 string Journal{get{return Path.Combine(Root,"session.json");}} string Dat{get{return Path.Combine(Client,"player.dat");}}
 /// <summary>
 /// Blocks only for a running CLIENT whose main module is this installation's CLIENT.EXE; a CLIENT
 /// process that cannot be inspected is treated as blocking as well.
 /// </summary>
 public void CheckNoClient(){foreach(Process p in Process.GetProcessesByName("CLIENT"))try{if(!p.HasExited && string.Equals(Path.GetFullPath(p.MainModule.FileName),Path.Combine(Client,"CLIENT.EXE"),StringComparison.OrdinalIgnoreCase))throw new IOException("Close the existing client before changing files or characters.");}catch(Win32Exception){throw new IOException("An existing CLIENT process cannot be inspected. Close it first.");}finally{p.Dispose();}}
 public string Profile(string name){return Path.Combine(Characters,Disk.SafeName(name));}
 /// <summary>
 /// _Unassigned holds working files that belonged to no profile, so it is not listed as a
 /// character.
 /// </summary>
 public string[] Names(){return Directory.GetDirectories(Characters).Select(Path.GetFileName).Where(n=>n!="_Unassigned").OrderBy(n=>n).ToArray();}
 /// <summary>
 /// Stores the current Shard so that Bind later refuses to launch this profile under a different
 /// shard.
 /// </summary>
 public void New(string name){string d=Profile(name);if(Directory.Exists(d))throw new IOException("That character already exists.");Directory.CreateDirectory(d);Disk.Save(Path.Combine(d,"character.json"),new ProfileInfo{name=name,shard=Shard,created=DateTime.UtcNow.ToString("o")});}
 /// <summary>
 /// The source is read and validated before anything is written, and an existing profile player.dat
 /// is never overwritten.
 /// </summary>
 public void Import(string name,string file){CheckNoClient();byte[] b=Disk.StableDat(file);string d=Profile(name);Directory.CreateDirectory(d);if(File.Exists(Path.Combine(d,"player.dat")))throw new IOException("That profile already has player.dat; use a new name for import.");Disk.Atomic(Path.Combine(d,"player.dat"),b);}
 /// <summary>
 /// The journal's character owns whatever working player.dat is left, so Backup copies it there as
 /// a final backup before the journal is deleted.
 /// </summary>
 public void Recover(){CheckNoClient();if(File.Exists(Journal)){Session s=Disk.Load<Session>(Journal);if(File.Exists(Dat))Backup(s.Character,true);File.Delete(Journal);Log("Recovered previous character session.");}}
 /// <summary>
 /// The order matters: the prior session is recovered, the shard is checked, and any stray working
 /// file is parked in _Unassigned before being overwritten. A profile with no player.dat gets no
 /// working file, so the client starts fresh. The journal is written last, naming the owner of the
 /// new working copy.
 /// </summary>
 public void Prepare(string name){CheckNoClient();Recover();Bind(name);string src=Profile(name);if(!Directory.Exists(src))throw new IOException("Create a character profile first.");if(File.Exists(Dat)){string u=Path.Combine(Characters,"_Unassigned",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+".dat");Disk.Atomic(u,Disk.StableDat(Dat));}string p=Path.Combine(src,"player.dat");if(File.Exists(p))Disk.Atomic(Dat,Disk.StableDat(p));else if(File.Exists(Dat))File.Delete(Dat);Disk.Save(Path.Combine(Root,"working-profile.json"),new Session{Character=name});Disk.Save(Journal,new Session{Character=name});}
 /// <summary>
 /// A profile without character.json or without a shard adopts the current Shard and saves it.
 /// </summary>
 public void Bind(string name){string c=Path.Combine(Profile(name),"character.json");ProfileInfo i=File.Exists(c)?Disk.Load<ProfileInfo>(c):new ProfileInfo{name=name};if(!string.IsNullOrEmpty(i.shard)&&i.shard!=Shard)throw new IOException("This profile belongs to "+i.shard+". Change the configured shard back or create a separate profile.");if(string.IsNullOrEmpty(i.shard)){i.shard=Shard;Disk.Save(c,i);}}
 /// <summary>
 /// Ticks in the name keep repeated snapshots from colliding.
 /// </summary>
 public void PreflightSnapshot(string name){string p=Path.Combine(Profile(name),"player.dat");if(File.Exists(p))Disk.Atomic(Path.Combine(Profile(name),"Backups","prelaunch-"+DateTime.UtcNow.Ticks+".dat"),Disk.StableDat(p));}
 /// <summary>
 /// Overwrites the journal from Prepare, adding the process id and UTC start ticks.
 /// </summary>
 public void Started(string name,Process p){Disk.Save(Journal,new Session{Character=name,Pid=p.Id,Started=p.StartTime.ToUniversalTime().Ticks});}
 /// <summary>
 /// A history file is written only when the hash differs from last-backup.sha256, and then only the
 /// 30 newest .dat files by write time are kept. The profile's player.dat is refreshed when its
 /// hash differs. An upload is queued for a new record, or always when final, if BackupUrl is set.
 /// Returns the new history path or null.
 /// </summary>
 public string Backup(string name,bool final){if(!File.Exists(Dat))return null;byte[] b=Disk.StableDat(Dat);string d=Profile(name),dir=Path.Combine(d,"Backups");Directory.CreateDirectory(dir);string h=Disk.Hash(b),lf=Path.Combine(d,"last-backup.sha256");string rec=null;if(!File.Exists(lf)||File.ReadAllText(lf)!=h){rec=Path.Combine(dir,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")+".dat");Disk.Atomic(rec,b);Disk.Atomic(lf,Encoding.ASCII.GetBytes(h));foreach(string f in Directory.GetFiles(dir,"*.dat").OrderByDescending(File.GetLastWriteTimeUtc).Skip(30))File.Delete(f);}string current=Path.Combine(d,"player.dat");if(!File.Exists(current)||Disk.HashFile(current)!=h)Disk.Atomic(current,b);if((rec!=null||final)&&!string.IsNullOrWhiteSpace(Config.BackupUrl))QueueUpload(name,b);return rec;}
 /// <summary>
 /// If the client deleted its working file, Backup returns early and the profile's last saved copy
 /// is left as is.
 /// </summary>
 public void End(string name){Disk.Save(Path.Combine(Root,"working-profile.json"),new Session{Character=name});if(!File.Exists(Dat))Log("Client removed its working player.dat; saved profile and history retained.");Backup(name,true);if(File.Exists(Journal))File.Delete(Journal);}

 public void DeleteProfile(string name)
 {
  // Recover runs first so a pending session is saved before anything is deleted; Under also
  // rejects a name that is a link.
  CheckNoClient(); Recover(); name=Disk.SafeName(name); string d=Disk.Under(Characters,name);
  if(!Directory.Exists(d)) throw new IOException("That profile no longer exists.");
  string[] local=Disk.Files(d).ToArray();
  // Hashes of every .dat in the profile, including Backups, identify copies of it stored
  // elsewhere.
  var hashes=new HashSet<string>(local.Where(f=>string.Equals(Path.GetExtension(f),".dat",StringComparison.OrdinalIgnoreCase)).Select(Disk.HashFile));
  // Without metadata the profile is assumed to belong to the current shard.
  string meta=Path.Combine(d,"character.json"), shard=File.Exists(meta)?Disk.Load<ProfileInfo>(meta).shard:Shard;
  var remove=new List<string>();
  string outbox=Disk.Under(Root,"Outbox");
  // Only queued uploads whose character and shard both match, ignoring case, are removed; other
  // profiles' queues stay.
  if(Directory.Exists(outbox)) foreach(string f in Disk.Files(outbox).Where(f=>f.EndsWith(".json",StringComparison.OrdinalIgnoreCase)))
   {var q=Disk.Load<QueuedProfile>(f); if(string.Equals(q.character,name,StringComparison.OrdinalIgnoreCase)&&string.Equals(q.shard,shard,StringComparison.OrdinalIgnoreCase))remove.Add(f);}    
  string unassigned=Disk.Under(Characters,"_Unassigned");
  if(Directory.Exists(unassigned)) foreach(string f in Disk.Files(unassigned).Where(f=>f.EndsWith(".dat",StringComparison.OrdinalIgnoreCase)))
   {if(hashes.Contains(Disk.HashFile(f)))remove.Add(f);}    
  string working=Disk.Under(Root,"working-profile.json");
  // bound means the last working profile recorded was this character.
  bool bound=File.Exists(working)&&string.Equals(Disk.Load<Session>(working).Character,name,StringComparison.OrdinalIgnoreCase);
  // The working file is removed if it was bound to this character or matches one of its hashes.
  string dat=Disk.Under(Client,"player.dat"); if(File.Exists(dat)&&(bound||hashes.Contains(Disk.HashFile(dat))))remove.Add(dat);
  // Collected files are deleted before the profile folder itself.
  foreach(string f in remove)File.Delete(f); Directory.Delete(d,true);
  if(bound)File.Delete(working); Log("Deleted local profile and player.dat for "+name+". The server character and existing server backups were not deleted.");
 }
 /// <summary>
 /// The current player.dat is kept as before-restore-&lt;ticks&gt;.dat, and the source is fully
 /// read before the profile copy is replaced.
 /// </summary>
 public void Restore(string name,string file){CheckNoClient();Recover();string d=Profile(name),cur=Path.Combine(d,"player.dat");if(File.Exists(cur))Disk.Atomic(Path.Combine(d,"Backups","before-restore-"+DateTime.UtcNow.Ticks+".dat"),Disk.StableDat(cur));Disk.Atomic(cur,Disk.StableDat(file));}
 /// <summary>
 /// The file name joins a hash of "shard/name" with a hash of the data, so re-queuing identical
 /// content for the same profile overwrites one file. The character and shard fields are what
 /// DeleteProfile reads back as QueuedProfile.
 /// </summary>
 void QueueUpload(string name,byte[] b){string p=Path.Combine(Root,"Outbox",Disk.Hash(Encoding.UTF8.GetBytes(Shard+"/"+name))+"-"+Disk.Hash(b)+".json");Disk.Save(p,new{character=name,shard=Shard,profile=new ProfileInfo{name=name,shard=Shard},sha256=Disk.Hash(b),data=Convert.ToBase64String(b),created=DateTime.UtcNow.ToString("o")});}
 /// <summary>
 /// CurrentUser scope means only the same Windows user account can unprotect the token.
 /// </summary>
 public void SetToken(string token){Disk.Atomic(Path.Combine(Root,"backup-token.bin"),ProtectedData.Protect(Encoding.UTF8.GetBytes(token),null,DataProtectionScope.CurrentUser));}
 /// <summary>
 /// Does nothing if no URL is set or a token is already stored. The 32 random bytes are saved,
 /// protected, before the request, so a failed attempt retries with the same value. The tokenHash
 /// field carries the same Base64 string that later becomes the bearer token. After a 200 or 201
 /// response, the token is stored and the pending file is deleted.
 /// </summary>
 public void Register(){if(string.IsNullOrWhiteSpace(Config.RegistrationUrl)||File.Exists(Path.Combine(Root,"backup-token.bin")))return;Net.RequireHttps(Config.RegistrationUrl);string idPath=Path.Combine(Root,"registration-token.bin"),token;byte[] id;if(File.Exists(idPath))id=ProtectedData.Unprotect(File.ReadAllBytes(idPath),null,DataProtectionScope.CurrentUser);else{id=new byte[32];using(var r=RandomNumberGenerator.Create())r.GetBytes(id);Disk.Atomic(idPath,ProtectedData.Protect(id,null,DataProtectionScope.CurrentUser));}token=Convert.ToBase64String(id);var q=(HttpWebRequest)WebRequest.Create(Config.RegistrationUrl);q.Method="POST";q.AllowAutoRedirect=false;q.Timeout=15000;q.ContentType="application/json";byte[] body=Encoding.UTF8.GetBytes(Disk.Json.Serialize(new{tokenHash=token}));q.ContentLength=body.Length;using(var s=q.GetRequestStream())s.Write(body,0,body.Length);using(var res=(HttpWebResponse)q.GetResponse())if(res.StatusCode!=HttpStatusCode.Created && res.StatusCode!=HttpStatusCode.OK)throw new IOException("Backup registration failed.");SetToken(token);File.Delete(idPath);Log("Backup identity registered for this installation.");}
 /// <summary>
 /// Sends at most 50 outbox files per call, each as stored. A file is deleted only after a 200 or
 /// 201 response, and a failure throws, leaving it and the remaining files for the next call.
 /// </summary>
 public void UploadPending(){if(string.IsNullOrWhiteSpace(Config.BackupUrl))return;Net.RequireHttps(Config.BackupUrl);string tokenFile=Path.Combine(Root,"backup-token.bin");if(!File.Exists(tokenFile)){Log("Server backups queued: set a personal backup token first.");return;}string token=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(tokenFile),null,DataProtectionScope.CurrentUser));string outbox=Path.Combine(Root,"Outbox");if(!Directory.Exists(outbox)||Directory.GetFiles(outbox,"*.json").Length==0)return;foreach(string f in Directory.GetFiles(outbox,"*.json").Take(50)){byte[] j=File.ReadAllBytes(f);var r=(HttpWebRequest)WebRequest.Create(Config.BackupUrl);r.Method="POST";r.AllowAutoRedirect=false;r.Timeout=15000;r.ContentType="application/json";r.Headers["Authorization"]="Bearer "+token;r.ContentLength=j.Length;using(var s=r.GetRequestStream())s.Write(j,0,j.Length);using(var res=(HttpWebResponse)r.GetResponse())if(res.StatusCode!=HttpStatusCode.Created && res.StatusCode!=HttpStatusCode.OK)throw new IOException("Backup service rejected upload.");File.Delete(f);}Log("Server backup queue synchronized.");}
}
public static class Net {
 public static void RequireHttps(string s){Uri u;if(!Uri.TryCreate(s,UriKind.Absolute,out u)||(u.Scheme!="https"&&!(u.Scheme=="http"&&u.IsLoopback))||!string.IsNullOrEmpty(u.UserInfo))throw new IOException("HTTPS is required except for localhost testing; credentials must not be in the URL.");}
 /// <summary>
 /// Redirects are not followed, so any status other than 200 throws. Data is buffered in memory and
 /// reading stops as soon as the total would exceed max.
 /// </summary>
 public static byte[] Fetch(string url,long max){RequireHttps(url);var q=(HttpWebRequest)WebRequest.Create(url);q.AllowAutoRedirect=false;q.Timeout=30000;using(var r=(HttpWebResponse)q.GetResponse()){if(r.StatusCode!=HttpStatusCode.OK)throw new IOException("Use a direct HTTPS URL (redirects are disabled).");using(var s=r.GetResponseStream())using(var m=new MemoryStream()){byte[] g=new byte[65536];int n;while((n=s.Read(g,0,g.Length))>0){if(m.Length+n>max)throw new IOException("Download exceeds expected size.");m.Write(g,0,n);}return m.ToArray();}}}
 /// <summary>
 /// CreateNew fails if target already exists. The byte count is checked while streaming, so an
 /// oversized body stops early and a short one fails afterwards, and the hash is verified only
 /// after the file is closed.
 /// </summary>
 public static void Download(string url,string target,Entry e){RequireHttps(url);var q=(HttpWebRequest)WebRequest.Create(url);q.AllowAutoRedirect=false;q.Timeout=60000;Directory.CreateDirectory(Path.GetDirectoryName(target));using(var r=(HttpWebResponse)q.GetResponse()){if(r.StatusCode!=HttpStatusCode.OK)throw new IOException("Download requires a direct HTTPS URL.");using(var s=r.GetResponseStream())using(var f=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] g=new byte[65536];int n;long total=0;while((n=s.Read(g,0,g.Length))>0){total+=n;if(total>e.size)throw new IOException("Unexpected file size: "+e.path);f.Write(g,0,n);}f.Flush(true);if(total!=e.size)throw new IOException("Incomplete download: "+e.path);}}if(Disk.HashFile(target)!=e.sha256.ToLowerInvariant())throw new IOException("Download could not be verified: "+e.path);}
}
}
