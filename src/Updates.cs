using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace JalneLor {
/// <summary>
/// The LiveUpdate client. Releases are signed by the issuer like licences, downloaded from the
/// broker service into UpdateRoot\releases\&lt;revision&gt;, and the active one is recorded in
/// UpdateRoot\active-release.json as its signed manifest.
/// </summary>
public static class Updates {
 public const string LicenseHeader="X-Broker-License";
 /// <summary>
 /// Every request carries the installation's signed licence, base64 of the licence file's text, as
 /// the terminal gets it in MT5_BROKER_LICENSE.
 /// </summary>
 public static HttpWebRequest Request(string url,string licenseText,string accept,string method){
  var request=(HttpWebRequest)WebRequest.Create(url);request.Method=method;request.Accept=accept;
  request.Headers[LicenseHeader]=Convert.ToBase64String(Encoding.UTF8.GetBytes(licenseText));
  return request;
 }
 /// <summary>
 /// Returns the response body. A failed status throws WebException.
 /// </summary>
 public static byte[] Read(HttpWebRequest request){
  using(var response=request.GetResponse())using(var body=response.GetResponseStream())using(var m=new MemoryStream()){body.CopyTo(m);return m.ToArray();}
 }
 /// <summary>
 /// Asks the broker service for its newest release. Returns null when it is not newer than this
 /// installation, otherwise the verified release folder, which becomes the active release.
 /// </summary>
 public static string Refresh(string installed,string updateRoot,Claims c,string publicKey){
  if(string.IsNullOrEmpty(c.ServiceUrl))return null;
  string service=c.ServiceUrl.TrimEnd('/'),license=File.ReadAllText(Path.Combine(installed,"broker.license.json"));
  string text=Encoding.UTF8.GetString(Read(Request(service+"/v1/releases/latest",license,"application/json","GET")));
  ReleaseManifest m=Manifest(text,c,publicKey);
  if(m.Revision<=c.Revision)return null;
  byte[] package=Read(Request(service+"/v1/releases/"+m.Revision.ToString(CultureInfo.InvariantCulture)+"/package",license,"application/zip","GET"));
  if(Files.Hash(package)!=m.PackageSha256)throw new InvalidDataException("The release package does not match its manifest.");
  string folder=Folder(updateRoot,m);
  if(Directory.Exists(folder))Directory.Delete(folder,true);
  using(var input=new MemoryStream(package))Files.Extract(input,folder,null,null);
  CheckRelease(folder,m,c,publicKey);
  Files.Atomic(Path.Combine(updateRoot,"active-release.json"),Encoding.UTF8.GetBytes(text));
  return folder;
 }
 /// <summary>
 /// The active release recorded under updateRoot, verified again, when it is not older than this
 /// installation; otherwise null.
 /// </summary>
 public static string Cached(string updateRoot,Claims c,string publicKey){
  string active=Path.Combine(updateRoot,"active-release.json");
  if(!File.Exists(active))return null;
  ReleaseManifest m=Manifest(File.ReadAllText(active),c,publicKey);
  if(m.Revision<c.Revision)return null;
  string folder=Folder(updateRoot,m);
  CheckRelease(folder,m,c,publicKey);
  return folder;
 }
 static string Folder(string updateRoot,ReleaseManifest m){return Path.Combine(updateRoot,"releases",m.Revision.ToString(CultureInfo.InvariantCulture));}
 static ReleaseManifest Manifest(string text,Claims c,string publicKey){
  var m=Licensing.VerifyValue<ReleaseManifest>(text,publicKey);
  if(m.BrokerId!=c.BrokerId)throw new InvalidDataException("The release belongs to a different broker.");
  return m;
 }
 /// <summary>
 /// The release's own licence must verify, be this broker's and carry the manifest's licence id
 /// and revision.
 /// </summary>
 static void CheckRelease(string folder,ReleaseManifest m,Claims c,string publicKey){
  Claims release=Licensing.Verify(File.ReadAllText(Path.Combine(folder,"broker.license.json")),publicKey);
  if(release.BrokerId!=c.BrokerId||release.LicenseId!=m.LicenseId||release.Revision!=m.Revision)throw new InvalidDataException("The release licence does not match its manifest.");
 }
}
}
