using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built program as its users start it: the setup copy, then the installed launcher.
public class SetupTests{
 /// <summary>
 /// Uninstall entry under HKCU: its values are checked after install, and it must be gone after a
 /// yes.
 /// </summary>
 const string Key=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZennotorGames.AlderChime";
 static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","AlderChime");
 static readonly string Launcher=Path.Combine(Folder,"AlderChimeLauncher.exe");
 // Mono has no Start-menu folder, so that link lands in the working folder of setup and uninstall.
 static readonly string Work=Path.Combine(Path.GetTempPath(),"alderchime-tests");
 static readonly string Menu=Path.Combine(Work,"AlderChime.lnk");
 static readonly string Desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"AlderChime.lnk");

 /// <summary>
 /// The executable path is quoted so a path with spaces stays one argument; Work as the working
 /// folder is where the Menu link lands.
 /// </summary>
 static Process Start(string exe,string arguments){
  Directory.CreateDirectory(Work);
  return Process.Start(new ProcessStartInfo("mono","\""+exe+"\" "+arguments){WorkingDirectory=Work,UseShellExecute=false});
 }
 /// <summary>
 /// Returns trimmed standard output, which is empty when a search matches no window.
 /// </summary>
 static string Xdotool(string arguments){
  using(var p=Process.Start(new ProcessStartInfo("xdotool",arguments){UseShellExecute=false,RedirectStandardOutput=true})){string output=p.StandardOutput.ReadToEnd();p.WaitForExit();return output.Trim();}
 }
 // The stand-ins in the checkout that these tests were built from.
 internal static readonly string Stubs=Path.GetFullPath(Path.Combine(Source(),"..","..","stubs"));
 /// <summary>
 /// CallerFilePath supplies this source file's path when the tests are compiled; the first ".."
 /// drops the file name and the second leaves the tests folder.
 /// </summary>
 static string Source([CallerFilePath]string file="")=>file;
 internal static readonly string Release=Path.Combine(Stubs,"release");
 /// <summary>
 /// Polls every 200 ms and fails with "timed out" once the deadline passes while done is still
 /// false.
 /// </summary>
 internal static void WaitFor(Func<bool> done,int seconds){
  for(var until=DateTime.Now.AddSeconds(seconds);!done();Thread.Sleep(200))Assert.True(DateTime.Now<until,"timed out");
 }
 // The unattended setup: installs, then the launcher it starts updates and ends with a pid or an error file.
 internal static void Install(){
  // Removes the markers from an earlier run so they cannot end the wait below early.
  File.Delete(Path.Combine(Folder,"test-error.log"));File.Delete(Path.Combine(Patch.Home,"launcher-test.pid"));
  // Setup must exit within 60 s; the launcher it started keeps running and is awaited next.
  using(var setup=Start(typeof(Patch).Assembly.Location,"--verify-install"))Assert.True(setup.WaitForExit(60000));
  WaitFor(()=>File.Exists(Path.Combine(Folder,"test-error.log"))||File.Exists(Path.Combine(Patch.Home,"launcher-test.pid")),120);
 }
 // Answers the real message box with its mnemonic key, again until the launcher has taken it and exited.
 static void Uninstall(string key){
  // Each pass finds a visible window titled exactly AlderChime and sends the key.
  // WaitForExit(1000) paces the retries, in case the box is not shown yet or the key is missed.
  using(var remove=Start(Launcher,"--uninstall"))WaitFor(()=>{
   string box=Xdotool("search --onlyvisible --name ^AlderChime$");
   if(box!="")Xdotool("windowfocus --sync "+box+" key "+key);
   return remove.WaitForExit(1000);},30);
 }

 [Fact]
 public void InstallUpdatesAndStartsTheGame(){
  // Without an earlier install, the launcher must download the whole release.
  if(Directory.Exists(Patch.Home))Directory.Delete(Patch.Home,true);
  Install();
  Assert.True(File.Exists(Launcher));
  using(var k=Registry.CurrentUser.OpenSubKey(Key)){
   Assert.Equal("AlderChime Alpha",k.GetValue("DisplayName"));Assert.Equal("Zennotor Games",k.GetValue("Publisher"));
   Assert.Equal(Launcher,k.GetValue("DisplayIcon"));Assert.Equal("\""+Launcher+"\" --uninstall",k.GetValue("UninstallString"));
  }
  Assert.Contains(Launcher,File.ReadAllText(Menu));Assert.Contains(Launcher,File.ReadAllText(Desktop));
  Assert.False(File.Exists(Path.Combine(Folder,"test-error.log")));
  // Substring drops the release folder and its separator, so each file is compared at the same
  // relative path.
  foreach(string file in Directory.GetFiles(Release,"*",SearchOption.AllDirectories))Assert.Equal(File.ReadAllBytes(file),File.ReadAllBytes(Path.Combine(Patch.Home,file.Substring(Release.Length+1))));
  Assert.True(int.Parse(File.ReadAllText(Path.Combine(Patch.Home,"launcher-test.pid")))>0);
  // The game starts after the pid file appears, so this waits for its cwd line.
  string log=Path.Combine(Patch.Home,"launcher-test.log");WaitFor(()=>File.Exists(log)&&File.ReadAllText(log).Contains("cwd: "),30);
  Assert.Contains("--alderchime-mute --bellwold-qa Oak",File.ReadAllText(log));Assert.Contains("-logFile "+log,File.ReadAllText(log));Assert.Contains("cwd: "+Patch.Home+"\n",File.ReadAllText(log));
 }

 [Fact]
 public void UninstallAsksAndRemovesEverythingOnlyOnYes(){
  Install();
  // Answering no must leave the launcher, both links, the game files and the registry entry in
  // place.
  Uninstall("n");
  Assert.True(File.Exists(Launcher));Assert.True(File.Exists(Menu));Assert.True(File.Exists(Desktop));Assert.True(Directory.Exists(Patch.Home));
  using(var k=Registry.CurrentUser.OpenSubKey(Key))Assert.NotNull(k);
  Uninstall("y");
  // A yes removes the install folder itself as well as Patch.Home.
  Assert.False(File.Exists(Menu));Assert.False(File.Exists(Desktop));Assert.False(Directory.Exists(Patch.Home));Assert.False(Directory.Exists(Folder));
  using(var k=Registry.CurrentUser.OpenSubKey(Key))Assert.Null(k);
 }
}
