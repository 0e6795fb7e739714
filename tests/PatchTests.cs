using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Patch as the launcher calls it, against the stand-in patch server and its key.
public class PatchTests{
 /// <summary>
 /// 64 lowercase hex digits, the shape of a SHA-256 hash in a manifest line.
 /// </summary>
 const string H="0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

 static string Signed(string body){
  // Builds the layout the server sends, a base64 PKCS#1 SHA-256 signature line, then a newline,
  // then the signed body.
  using(var rsa=new RSACryptoServiceProvider()){rsa.FromXmlString(File.ReadAllText(Path.Combine(SetupTests.Stubs,"private.xml")));return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(body),"SHA256"))+"\n"+body;}
 }
 static Exception Refusal(string manifest){
  // Invoke wraps whatever Verify throws in a TargetInvocationException, so the real refusal is its
  // InnerException.
  var e=Assert.Throws<TargetInvocationException>(()=>typeof(Patch).GetMethod("Verify",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[]{manifest}));
  Assert.IsType<InvalidDataException>(e.InnerException);return e.InnerException;
 }

 /// <summary>
 /// Cases in order: a fifth field, an uppercase hash, a path climbing out with "..", an empty path
 /// segment, and a release whose only game executable is not at the root.
 /// </summary>
 [Theory]
 [InlineData(H+"|1|1|Alderchime.exe|extra","Invalid release entry.")]
 [InlineData("0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef|1|1|Alderchime.exe","Invalid release entry.")]
 [InlineData(H+"|1|1|Alderchime.exe\n"+H+"|1|1|data/../../x","Invalid release entry.")]
 [InlineData(H+"|1|1|Alderchime.exe\n"+H+"|1|1|data//x","Invalid release entry.")]
 [InlineData(H+"|1|1|data/Alderchime.exe","Incomplete update.")]
 public void VerifyRefusesABrokenRule(string body,string message){
  Assert.Equal(message,Refusal(Signed(body)).Message);
 }

 [Fact]
 public void VerifyRefusesAMissingOrWrongSignature(){
  Assert.Equal("Missing update signature.",Refusal(H+"|1|1|Alderchime.exe").Message);
  // The appended line falls outside the signed body, so the signature no longer matches.
  Assert.Equal("Update signature failed. No changes made.",Refusal(Signed(H+"|1|1|Alderchime.exe")+"\n"+H+"|1|1|data/x").Message);
 }

 [Fact]
 public void RunRepairsChangedFilesAndFetchesANewRelease(){
  string extra=Path.Combine(SetupTests.Release,"data","extra.txt"),bells=Path.Combine(SetupTests.Release,"data","bells.txt");
  byte[] served=File.ReadAllBytes(bells);
  File.WriteAllText(extra,"extra 1\n");
  try{
   // The first run installs the served release; its game write time is the baseline for the check
   // below.
   Patch.Run((message,percent)=>{});
   DateTime game=File.GetLastWriteTimeUtc(Patch.Game);
   File.WriteAllText(Path.Combine(Patch.Home,"data","extra.txt"),"changed on disk");
   // The server hashes the release folder at each request, so this append makes a new release.
   File.AppendAllText(bells,"bell 3 of the new release\n");
   Patch.Run((message,percent)=>{});
   Assert.Equal(File.ReadAllBytes(extra),File.ReadAllBytes(Path.Combine(Patch.Home,"data","extra.txt")));
   Assert.Equal(File.ReadAllBytes(bells),File.ReadAllBytes(Path.Combine(Patch.Home,"data","bells.txt")));
   // The game executable is unchanged, so the second run must not rewrite it.
   Assert.Equal(game,File.GetLastWriteTimeUtc(Patch.Game));
   // Nothing may be left in the .update folder once a run has finished.
   Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Patch.Home,".update")));
  }finally{File.Delete(extra);File.WriteAllBytes(bells,served);}
 }
}
