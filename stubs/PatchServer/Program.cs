// Stands in for the game's patch server: serves the release folder as a signed release.txt and one <hash>.gz per file.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

var app=WebApplication.CreateBuilder(args).Build();
string release=Path.GetFullPath(app.Configuration["release"]??"release");
string key=File.ReadAllText(app.Configuration["key"]??"private.xml");

// Read at each request, so a file changed in the release folder is a new release.
IEnumerable<(string Path,byte[] Data,string Hash)> Files()=>Directory.GetFiles(release,"*",SearchOption.AllDirectories).Order(StringComparer.Ordinal)
 .Select(f=>{var data=File.ReadAllBytes(f);return (Path.GetRelativePath(release,f).Replace('\\','/'),data,Convert.ToHexStringLower(SHA256.HashData(data)));});
static byte[] Gzip(byte[] data){
 using var output=new MemoryStream();
 using(var gzip=new GZipStream(output,CompressionLevel.Optimal))gzip.Write(data);
 return output.ToArray();
}

app.MapGet("/patch/release.txt",()=>{
 string signed=string.Join("\n",Files().Select(f=>f.Hash+"|"+f.Data.Length+"|"+Gzip(f.Data).Length+"|"+f.Path));
 using var rsa=RSA.Create();rsa.FromXmlString(key);
 string signature=Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(signed),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1));
 return Results.Bytes(Encoding.UTF8.GetBytes(signature+"\n"+signed),"text/plain");
});
app.MapGet("/patch/{name}.gz",(string name)=>Files().FirstOrDefault(f=>f.Hash==name) is {Data:not null} file?Results.Bytes(Gzip(file.Data),"application/gzip"):Results.NotFound());
app.Run();
