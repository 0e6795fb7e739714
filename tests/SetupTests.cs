using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built program as its users start it: the setup copy, then the installed launcher.
public class SetupTests{
 const string Key=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZennotorGames.AlderChime";
 static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","AlderChime");
 static readonly string Launcher=Path.Combine(Folder,"AlderChimeLauncher.exe");
 // Mono has no Start-menu folder, so that link lands in the working folder of setup and uninstall.
 static readonly string Work=Path.Combine(Path.GetTempPath(),"alderchime-tests");
 static readonly string Menu=Path.Combine(Work,"AlderChime.lnk");
 static readonly string Desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"AlderChime.lnk");

 static Process Start(string exe,string arguments){
  Directory.CreateDirectory(Work);
  return Process.Start(new ProcessStartInfo("mono","\""+exe+"\" "+arguments){WorkingDirectory=Work,UseShellExecute=false});
 }
 static string Xdotool(string arguments){
  using(var p=Process.Start(new ProcessStartInfo("xdotool",arguments){UseShellExecute=false,RedirectStandardOutput=true})){string output=p.StandardOutput.ReadToEnd();p.WaitForExit();return output.Trim();}
 }
 internal static void WaitFor(Func<bool> done,int seconds){
  for(var until=DateTime.Now.AddSeconds(seconds);!done();Thread.Sleep(200))Assert.True(DateTime.Now<until,"timed out");
 }
 // The unattended setup: installs, then the launcher it starts updates and ends with a pid or an error file.
 internal static void Install(){
  File.Delete(Path.Combine(Folder,"test-error.log"));
  using(var setup=Start(typeof(Patch).Assembly.Location,"--verify-install"))Assert.True(setup.WaitForExit(60000));
  WaitFor(()=>File.Exists(Path.Combine(Folder,"test-error.log"))||File.Exists(Path.Combine(Patch.Home,"launcher-test.pid")),120);
 }
 static void Uninstall(string keys){
  using(var remove=Start(Launcher,"--uninstall")){
   string box="";WaitFor(()=>(box=Xdotool("search --name ^AlderChime$"))!="",30);
   Xdotool("windowfocus --sync "+box+" key "+keys);
   Assert.True(remove.WaitForExit(30000));
  }
 }

 [Fact]
 public void InstallWritesLauncherShortcutsAndUninstallEntry(){
  Install();
  Assert.True(File.Exists(Launcher));
  using(var k=Registry.CurrentUser.OpenSubKey(Key)){
   Assert.Equal("AlderChime Alpha",k.GetValue("DisplayName"));Assert.Equal("Zennotor Games",k.GetValue("Publisher"));
   Assert.Equal(Launcher,k.GetValue("DisplayIcon"));Assert.Equal("\""+Launcher+"\" --uninstall",k.GetValue("UninstallString"));
  }
  Assert.Contains(Launcher,File.ReadAllText(Menu));Assert.Contains(Launcher,File.ReadAllText(Desktop));
 }

 [Fact]
 public void UninstallAsksAndRemovesEverythingOnlyOnYes(){
  Install();
  Directory.CreateDirectory(Patch.Home);
  Uninstall("Tab Return");
  Assert.True(File.Exists(Launcher));Assert.True(File.Exists(Menu));Assert.True(File.Exists(Desktop));Assert.True(Directory.Exists(Patch.Home));
  using(var k=Registry.CurrentUser.OpenSubKey(Key))Assert.NotNull(k);
  File.Delete(Path.Combine(Folder,"test-error.log"));
  Uninstall("Return");
  Assert.False(File.Exists(Menu));Assert.False(File.Exists(Desktop));Assert.False(Directory.Exists(Patch.Home));Assert.False(Directory.Exists(Folder));
  using(var k=Registry.CurrentUser.OpenSubKey(Key))Assert.Null(k);
 }
}
