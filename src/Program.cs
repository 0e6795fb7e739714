/*
 * Installs, updates and launches the game for the current Windows user, and can also remove it.
 * Main decides whether this copy is the setup program or the installed launcher by comparing its
 * own path with the install path. The form's single button then either installs and starts the
 * launcher, or runs Patch.Run on a worker thread and afterwards starts the game. Patch reads a
 * signed manifest of hash, size, compressed size and path, finds files that are missing or differ,
 * and downloads them into a cache named by hash. Cached files are copied into place only after
 * every download has been checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Net;
using System.Linq;
using System.IO.Compression;

/// <summary>
/// One window serves both modes. The ready and busy fields, together with the static setup flag,
/// choose what a button click does.
/// </summary>
internal class App:Form{
 const string uninstall=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZennotorGames.AlderChime";
 readonly Label status;readonly Button action;readonly ProgressBar progress;
 bool ready,busy;
 static string Resource(string name){return name;}
 /// <summary>
 /// Install paths are per-user, so nothing here writes outside the user profile or the current-user
 /// registry hive.
 /// </summary>
 static readonly string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","AlderChime");
 static readonly string launcher=Path.Combine(folder,"AlderChimeLauncher.exe");
 static readonly string menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"AlderChime.lnk");
 static readonly string desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"AlderChime.lnk");
 static bool setup;
 /// <summary>
 /// Set by --verify-install. In this mode the steps run unattended and results or errors are
 /// written to files.
 /// </summary>
 static bool test;

 /// <summary>
 /// Creates a .lnk through the WScript.Shell COM object, always pointing at the installed launcher.
 /// </summary>
 static void Shortcut(string file){
  dynamic shell=Activator.CreateInstance(Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell"));
  dynamic link=shell.CreateShortcut(file);
  link.TargetPath=launcher;
  link.WorkingDirectory=folder;
  link.Save();
 }
 static void Install(){
  Directory.CreateDirectory(folder);
  // Copying to a side file first lets an existing launcher be swapped in one File.Replace call,
  // rather than being overwritten in place.
  string next=launcher+".new";
  File.Copy(Application.ExecutablePath,next,true);
  if(File.Exists(launcher))File.Replace(next,launcher,null);else File.Move(next,launcher);
  Shortcut(menu);Shortcut(desktop);
  using(var k=Registry.CurrentUser.CreateSubKey(uninstall)){
   k.SetValue("DisplayName","AlderChime Alpha");k.SetValue("Publisher","Zennotor Games");
   k.SetValue("DisplayIcon",launcher);k.SetValue("UninstallString","\""+launcher+"\" --uninstall");}
 }
 static void Remove(){
  if(MessageBox.Show("Remove AlderChime and its downloaded game files? Online progress will remain on the server.","AlderChime",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
  if(Directory.Exists(Patch.Home))Directory.Delete(Patch.Home,true);
  File.Delete(menu);File.Delete(desktop);Registry.CurrentUser.DeleteSubKeyTree(uninstall,false);
  // The running executable is moved into the temp folder instead of deleted. That empties the
  // install folder so it can be removed below.
  File.Move(launcher,Path.Combine(Path.GetTempPath(),"AlderChime-removed-"+Guid.NewGuid()+".tmp"));
  if(Directory.GetFileSystemEntries(folder).Length==0)Directory.Delete(folder);
 }
 Label Caption(string text,int x,int y,int width,int height,int size,Color color){
  var label=new Label{Text=text,ForeColor=color,Font=new Font("Segoe UI",size),BackColor=Color.Transparent};
  label.SetBounds(x,y,width,height);Controls.Add(label);return label;
 }
 App(){
  Text=setup?"AlderChime Setup":"AlderChime Launcher";FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
  AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(740,485);BackColor=Color.FromArgb(13,31,30);
  var title=new PictureBox{Image=Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("title.jpg")),SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Black};
  title.SetBounds(0,0,740,286);Controls.Add(title);
  var gold=Color.FromArgb(249,203,127);
  Caption("AlderChime",23,296,340,51,25,gold).Font=new Font("Georgia",24);Caption("ALPHA BUILD",543,309,172,30,13,gold).TextAlign=ContentAlignment.MiddleRight;
  Caption("This is an alpha build. Expect bugs and possible progress resets.",25,348,690,32,12,Color.Bisque);
  status=Caption(setup?"Install the launcher for this Windows user.\nThe game downloads automatically after setup.":"Checking for updates…",25,392,478,55,10,Color.White);
  progress=new ProgressBar{Visible=!setup,Maximum=100};progress.SetBounds(28,451,467,9);Controls.Add(progress);
  action=new Button{Text=setup?"Install":"Checking…",BackColor=gold,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",14,FontStyle.Bold),Enabled=setup};
  action.SetBounds(520,392,193,67);Controls.Add(action);
  action.Click+=(s,e)=>Go();
  // In launcher mode, or when testing, the update starts as soon as the window appears, with no
  // click.
  Shown+=(s,e)=>{if(!setup||test)Go();};
  // Closing is refused during an update, so downloads and file replacement are not cut off
  // partway.
  FormClosing+=(o,e)=>{if(busy)e.Cancel=true;};
 }
 /// <summary>
 /// A click takes one of three paths: install and hand over to the launcher, start the game once
 /// ready, or run the update. Any failure resets the button so the user can try again.
 /// </summary>
 async void Go(){
  try{if(setup){Install();Process.Start(launcher,test?"--verify-install":"");Close();return;}if(ready){var si=new ProcessStartInfo(Patch.Game){WorkingDirectory=Patch.Home,UseShellExecute=false};if(test)si.Arguments="--alderchime-mute --bellwold-qa Oak"+new Random().Next(10000,99999)+" 7831 female -screen-fullscreen 0 -screen-width 1152 -screen-height 680 -logFile \""+Path.Combine(Patch.Home,"launcher-test.log")+"\"";var game=Process.Start(si);if(test)File.WriteAllText(Path.Combine(Patch.Home,"launcher-test.pid"),game.Id.ToString());Close();return;}
  // Patch.Run blocks on network and disk, so it runs on the thread pool while this handler awaits
  // it.
  busy=true;action.Enabled=false;action.Text="Updating…";await Task.Run(()=>UpdateGame());
  ready=true;status.Text="Ready to play   •   Online realm\nauth.realm.example";progress.Value=100;action.Enabled=true;action.Text="Play";busy=false;
  // In test mode the finished update goes straight on to launching the game.
  if(test)action.PerformClick();
  }catch(Exception ex){busy=false;ready=false;status.Text=ex.Message;action.Text=setup?"Install":"Retry";action.Enabled=true;if(test){File.WriteAllText(Path.Combine(folder,"test-error.log"),ex.Message);Close();}}
 }
 void UpdateGame(){
  // Progress reports come from the worker thread, so BeginInvoke posts them to the UI thread
  // without waiting.
  Patch.Run((message,percent)=>BeginInvoke(new Action(() =>{status.Text=message;progress.Value=percent;})));
 }

 [STAThread]
 static void Main(string[] args){
  // Setup mode is any copy not running from the installed launcher path. Case is ignored because
  // Windows paths are case-insensitive.
  test=Array.IndexOf(args,"--verify-install")>=0;setup=!string.Equals(Application.ExecutablePath,launcher,StringComparison.OrdinalIgnoreCase);
  Application.EnableVisualStyles();
  try{
  // Setup and launcher use different mutex names, so setup can start the launcher before setup
  // itself has exited.
  using(var mutex=new Mutex(false,setup?"Local\\AlderChimeSetup":"Local\\AlderChimeLauncher")){
   if(!mutex.WaitOne(0)){MessageBox.Show("AlderChime is already open.");return;}
   if(!setup&&Array.IndexOf(args,"--uninstall")>=0){Remove();return;}
   Application.Run(new App());
  }
  }catch(Exception ex){MessageBox.Show(ex.Message,"AlderChime");}
 }
}
static class Patch{
 const string Server="https://auth.realm.example/patch/";
 /// <summary>
 /// All game files are kept under this folder. Verify rejects any manifest path that would resolve
 /// outside it.
 /// </summary>
 public static readonly string Home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AlderChime","Player");
 public static readonly string Game=Path.Combine(Home,"Alderchime.exe");
 /// <summary>
 /// Size is the file's decompressed length. Bytes is the length of its .gz download and is used for
 /// progress totals.
 /// </summary>
 class Entry{public string Hash,Path;public long Size,Bytes;}
 /// <summary>
 /// Redirects are not followed. Any status other than 200 throws, so only a direct answer from the
 /// server is read.
 /// </summary>
 static HttpWebResponse Get(string file){var request=(HttpWebRequest)WebRequest.Create(Server+file);request.AllowAutoRedirect=false;request.Timeout=30000;request.ReadWriteTimeout=60000;var response=(HttpWebResponse)request.GetResponse();if(response.StatusCode!=HttpStatusCode.OK){response.Dispose();throw new IOException("Update service unavailable.");}return response;}
 /// <summary>
 /// Produces lowercase hex with no dashes, the same form the manifest regex requires.
 /// </summary>
 static string Hash(string path){using(var sha=SHA256.Create())using(var file=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(file)).Replace("-","").ToLowerInvariant();}
 static List<Entry> Verify(string manifest){
 // The first line holds a Base64 signature over everything after it. A manifest with no newline,
 // or one starting with a newline, is rejected.
 int split=manifest.IndexOf('\n');if(split<=0)throw new InvalidDataException("Missing update signature.");
 string signed=manifest.Substring(split+1);
 // The public key comes from an embedded resource and is not kept in the key store. Entries are
 // parsed only after the signature checks out.
 using(var key=new RSACryptoServiceProvider(new CspParameters(24))){using(var reader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("public.xml"))){
 key.PersistKeyInCsp=false;key.FromXmlString(reader.ReadToEnd());if(!key.VerifyData(Encoding.UTF8.GetBytes(signed),"SHA256",Convert.FromBase64String(manifest.Substring(0,split))))throw new InvalidDataException("Update signature failed. No changes made.");
 }}
 var entries=new List<Entry>();
 // Each line must be hash|size|bytes|path. Path segments that are empty, "." or "..", or that
 // contain invalid filename characters, reject the whole manifest.
 foreach(string line in signed.Split('\n')){var parts=line.Split('|');if(parts.Length!=4||!Regex.IsMatch(parts[0],"^[a-f0-9]{64}$")||parts[3].Split('/').Any(x=>x==""||x=="."||x==".."||x.IndexOfAny(Path.GetInvalidFileNameChars())>=0))throw new InvalidDataException("Invalid release entry.");
 // As a second check, the resolved full path must start with Home plus a separator.
 string target=Path.GetFullPath(Path.Combine(Home,parts[3]));if(!target.StartsWith(Home+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException();
 entries.Add(new Entry{Hash=parts[0],Size=long.Parse(parts[1]),Bytes=long.Parse(parts[2]),Path=target});
 }
 // A release that does not list the game executable is refused. Without it, the Play step would
 // have nothing to start.
 if(!entries.Any(f=>f.Path==Game))throw new InvalidDataException("Incomplete update.");
 return entries;
 }
 public static void Run(Action<string,int> report){
 ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
 string manifest;
 // A response with no declared length, or one over 2,000,000 bytes, is refused before anything is
 // read.
 using(var response=Get("release.txt")){if(response.ContentLength<1||response.ContentLength>2000000)throw new InvalidDataException("Missing release.");using(var reader=new StreamReader(response.GetResponseStream()))manifest=reader.ReadToEnd();}
 var entries=Verify(manifest);var stale=new List<Entry>();int count=0;
 // File length is compared before hashing, so a wrong-sized file is caught without being read.
 // Progress example: at file 3 of 12, 3*100/12 gives 25.
 foreach(var f in entries){report("Verifying game files   "+(++count)+" / "+entries.Count,count*100/entries.Count);var info=new FileInfo(f.Path);if(!info.Exists||info.Length!=f.Size||Hash(f.Path)!=f.Hash)stale.Add(f);}
 if(stale.Count==0)return;
 Directory.CreateDirectory(Home);
 string cache=Path.Combine(Home,".update");Directory.CreateDirectory(cache);
 long total=stale.Sum(f=>f.Bytes),complete=0;byte[] buffer=new byte[131072];
 foreach(var f in stale){
  string temp=Path.Combine(cache,f.Hash);
  // A cached file from an earlier, interrupted run is reused if its hash still matches. Otherwise
  // it is downloaded again.
  if(!File.Exists(temp)||Hash(temp)!=f.Hash){
   using(var response=Get(f.Hash+".gz")){
    // The declared compressed length must equal the manifest's Bytes exactly.
    if(response.ContentLength!=f.Bytes)throw new InvalidDataException("Unexpected download size.");
    using(var input=new GZipStream(response.GetResponseStream(),CompressionMode.Decompress))using(var output=File.Create(temp)){
    int read,percent,previous=-1;
    while((read=input.Read(buffer,0,buffer.Length))>0){
     // Writing stops before the output could grow past the expected decompressed size.
     if(output.Position+read>f.Size)throw new InvalidDataException("Unexpected file size.");
     // Decompressed progress is scaled to compressed bytes. With total 200, complete 100, Bytes
     // 100, Size 400 and position 200: 100 plus 50 is 150, which is 75%.
     output.Write(buffer,0,read);percent=(int)((complete+f.Bytes*output.Position/f.Size)*100/total);
     if(percent!=previous){report("Downloading   "+(total/1e6).ToString("0.0")+" MB   •   "+percent+"%",percent);previous=percent;}
    }
    // A short stream fails here, before the hash check.
    if(output.Position!=f.Size)throw new EndOfStreamException();
    }
   }
   if(Hash(temp)!=f.Hash)throw new InvalidDataException("File verification failed. Retry to repair.");
  }
  // Only whole files count toward complete, so the percentage keeps rising from file to file.
  complete+=f.Bytes;
 }
 report("Installing verified files",100);
 // Installation starts only after every stale file is cached and verified. Any earlier failure
 // leaves the installed files unchanged.
 foreach(var f in stale){
  Directory.CreateDirectory(Path.GetDirectoryName(f.Path));string next=f.Path+".alder-new";File.Copy(Path.Combine(cache,f.Hash),next,true);
  if(File.Exists(f.Path))File.Replace(next,f.Path,null);else File.Move(next,f.Path);
 }
 // Several entries can share one hash and one cache file, so each cache file is deleted only once.
 foreach(string hash in stale.Select(f=>f.Hash).Distinct())File.Delete(Path.Combine(cache,hash));
 }
}
