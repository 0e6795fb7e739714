// Stands in for the game Alderchime.exe: appends its arguments and working folder to the -logFile file, then exits.
using System;
using System.IO;

static class Game{
 static void Main(string[] args){
  int at=Array.IndexOf(args,"-logFile");
  string log=at>=0&&at+1<args.Length?args[at+1]:"Alderchime.log";
  File.AppendAllText(log,"args: "+string.Join(" ",args)+"\ncwd: "+Environment.CurrentDirectory+"\n");
 }
}
