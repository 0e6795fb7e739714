// Stands in for the Windows shell's WScript.Shell COM object, which Mono cannot create: a link is a small text file.
using System.IO;

namespace WScript{
 public class Shell{
  public Shortcut CreateShortcut(string file){return new Shortcut{FullName=file};}
 }
 public class Shortcut{
  internal string FullName;
  public string TargetPath,WorkingDirectory;
  public void Save(){
   string parent=Path.GetDirectoryName(Path.GetFullPath(FullName));Directory.CreateDirectory(parent);
   File.WriteAllText(FullName,"TargetPath="+TargetPath+"\nWorkingDirectory="+WorkingDirectory+"\n");
  }
 }
}
