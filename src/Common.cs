/*
 * Supports a broker-branded terminal installer and launcher with shared helpers for hashing,
 * resource loading, passwords, input validation, atomic writes, guarded zip extraction and
 * RSA-signed license envelopes. A broker's Claims are signed into a JSON envelope and later
 * verified and range-checked before their fingerprints are compared with brand assets.
 * TerminalWorkspace derives a per-install data folder from the installation origin and broker id.
 * Prepare then turns the runtime's data folders into directory junctions that point into that
 * workspace, migrating any existing content first. Native finds the terminal's main window by
 * process id, and Ui builds absolutely positioned WinForms controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Win32;

namespace JalneLor {
public static class BrokerBrand {
    public const string CompanyNameEnvironment = "BROKER_COMPANY_NAME";

    /// <summary>
    /// Validates the broker name first, so callers never receive an environment map holding an
    /// unusable folder name; both variables carry the same value.
    /// </summary>
    public static Dictionary<string,string> EnvironmentFor(Claims claims) {
        Files.ValidateName(claims.BrokerName);
        return new Dictionary<string,string> {
            { CompanyNameEnvironment, claims.BrokerName },
            { "OBRIREL_BROKER_NAME", claims.BrokerName }
        };
    }
}
/// <summary>
/// Every field here is covered by the license signature; Licensing.Validate restricts Version to 1,
/// limits to fixed ranges and the four fingerprints to lowercase 64-digit hex, the form Files.Hash
/// produces.
/// </summary>
public sealed class Claims {
    public string LicenseId, BrokerId, BrokerName, AdminEmail, IssuedUtc;
    public int LiveAccounts, DemoAccounts, Groups;
    public string InstallerLogoSha256, AppIconSha256, RuntimeSha256, LauncherSha256;
    public string ServiceUrl;
    public long Revision;
    public int Version = 1;
}
/// <summary>
/// Payload is the base64 of the exact UTF-8 JSON bytes that were signed, so verification never
/// depends on re-serializing the object.
/// </summary>
public sealed class LicenseEnvelope { public string Payload, Signature; }
public sealed class ReleaseManifest {
    public string BrokerId, LicenseId, PackageSha256, InstallerSha256;
    public string MobileApkSha256, MobilePwaSha256; public long Revision;
}
/// <summary>
/// Iterations is stored with each record, so CheckPassword reproduces whatever count the record was
/// created with, not only the default.
/// </summary>
public sealed class PasswordRecord { public string Salt, Hash; public int Iterations = 210000; }
public static class Files {
 /// <summary>
 /// Returns lowercase hex with no separators, e.g. 32 hash bytes become a 64-character string,
 /// which is the form the license fingerprints must match.
 /// </summary>
 public static string Hash(byte[] bytes){ using(var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
 public static string HashFile(string path){ using(var s=SHA256.Create()) using(var f=File.OpenRead(path)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
 /// <summary>
 /// Looks for a manifest resource first; only when none exists does it fall back to reading the
 /// executable file itself as a zip archive.
 /// </summary>
 public static byte[] Resource(string name){
  using (Stream own = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
   if (own != null) using (MemoryStream m=new MemoryStream()) { own.CopyTo(m); return m.ToArray(); }
  }
  string[] allowed={"payload.zip","broker.license.json","broker-logo.png","terminal.ico","slides.zip"};
  // The public key name is excluded from the fallback, so it can only come from the embedded
  // manifest resources; any name outside the allow-list is also refused.
  if(name=="issuer-public.xml" || !allowed.Contains(name)) throw new FileNotFoundException("Missing embedded resource: "+name);
  // Entries larger than 256 MiB are rejected before being buffered, since the whole entry is
  // copied into memory.
  using (FileStream raw=File.OpenRead(Assembly.GetExecutingAssembly().Location)) using(var z=new ZipArchive(raw,ZipArchiveMode.Read)){ var entry=z.GetEntry(name); if(entry==null||entry.Length>268435456) throw new InvalidDataException("Invalid distribution resource."); using(var input=entry.Open()) using(var m=new MemoryStream()){input.CopyTo(m);return m.ToArray();}}
 }
 /// <summary>
 /// Folds a length difference and every byte difference over the shared prefix into one value with
 /// no early exit; any mismatch leaves diff non-zero.
 /// </summary>
 public static bool Equal(byte[] a,byte[] b){int diff=a.Length ^ b.Length;for(int i=0;i<a.Length && i<b.Length;i++)diff|=a[i]^b[i];return diff==0;}
 /// <summary>
 /// Requires at least 12 characters, draws a 24-byte random salt and stores a 32-byte PBKDF2-SHA256
 /// hash, both base64-encoded.
 /// </summary>
 public static PasswordRecord Password(string password){ if(password.Length<12) throw new ArgumentException("Use a password with at least 12 characters."); byte[] salt=new byte[24]; using(var rng=RandomNumberGenerator.Create())rng.GetBytes(salt); var r=new PasswordRecord{Salt=Convert.ToBase64String(salt)}; using(var kdf=new Rfc2898DeriveBytes(password,salt,r.Iterations,HashAlgorithmName.SHA256))r.Hash=Convert.ToBase64String(kdf.GetBytes(32)); return r; }
 /// <summary>
 /// Rederives with the record's own salt and iteration count and compares through Equal rather than
 /// with an early-exit comparison.
 /// </summary>
 public static bool CheckPassword(string password,PasswordRecord record){ using(var kdf=new Rfc2898DeriveBytes(password,Convert.FromBase64String(record.Salt),record.Iterations,HashAlgorithmName.SHA256))return Equal(kdf.GetBytes(32),Convert.FromBase64String(record.Hash)); }
 /// <summary>
 /// 24 random bytes encode to exactly 32 base64 characters, which clears the 12-character minimum
 /// of Password.
 /// </summary>
 public static string NewPassword(){ byte[] b=new byte[24]; using(var rng=RandomNumberGenerator.Create())rng.GetBytes(b); return Convert.ToBase64String(b).TrimEnd('='); }
 public static string Email(string raw){ var m=new MailAddress(raw.Trim()); if(m.Address!=raw.Trim()||!m.Host.Contains("."))throw new ArgumentException("Enter a valid email address."); return m.Address.ToLowerInvariant(); }
 /// <summary>
 /// Device names are checked on the part before the first dot, so con.txt yields stem CON and is
 /// refused, as are COM0–COM9 and LPT0–LPT9.
 /// </summary>
 public static void ValidateName(string name){ if(string.IsNullOrWhiteSpace(name)||name.Length>64||name.Trim()!=name||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name.Contains("..")||name.EndsWith(".")||name.StartsWith(".")) throw new ArgumentException("Broker name must be 1–64 characters and a valid Windows folder name."); string stem=name.Split('.')[0].ToUpperInvariant(); if(stem=="CON"||stem=="PRN"||stem=="AUX"||stem=="NUL"||Regex.IsMatch(stem,"^(COM|LPT)[0-9]$")) throw new ArgumentException("This broker name is reserved by Windows."); }
 public static JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=64*1024*1024};
 /// <summary>
 /// Writes UTF-8 without a byte-order mark and creates the parent folder first.
 /// </summary>
 public static void WriteJson(string path,object value){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));File.WriteAllText(path,Json.Serialize(value),new UTF8Encoding(false));}
 /// <summary>
 /// Writes to a uniquely named temp file beside the target, then replaces or moves it in, so
 /// readers see either the old content or the complete new content.
 /// </summary>
 public static void Atomic(string path,byte[] data){Directory.CreateDirectory(Path.GetDirectoryName(path));string t=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllBytes(t,data);if(File.Exists(path))File.Replace(t,path,null);else File.Move(t,path);}
 /// <summary>
 /// The root gets a trailing separator before the prefix test, so a sibling such as C:\app2 cannot
 /// pass as inside C:\app; e.g. relative ../x resolves outside the root and throws.
 /// </summary>
 public static string SafePath(string root,string relative){var rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(string.IsNullOrEmpty(relative)||Path.IsPathRooted(relative)||relative.Contains(":"))throw new InvalidDataException("Invalid archive entry.");var full=Path.GetFullPath(Path.Combine(rootFull,relative.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Archive entry escapes the installation directory.");return full;}
 public static void Extract(Stream input,string root,Action<int> progress,Func<bool> cancel){
  // Progress is bytes written over the summed uncompressed entry lengths; Math.Max keeps an empty
  // archive from dividing by zero. Entries ending in / are folders. The input stream stays open,
  // and cancellation is polled per entry and per 128 KiB chunk.
  using(var z=new ZipArchive(input,ZipArchiveMode.Read,true)){long total=0,done=0;foreach(var e in z.Entries)total+=e.Length;foreach(var e in z.Entries){if(cancel!=null&&cancel())throw new OperationCanceledException();string path=SafePath(root,e.FullName);if(e.FullName.EndsWith("/")){Directory.CreateDirectory(path);continue;}Directory.CreateDirectory(Path.GetDirectoryName(path));using(var src=e.Open())using(var dst=File.Create(path)){var buffer=new byte[128*1024];int n;while((n=src.Read(buffer,0,buffer.Length))>0){if(cancel!=null&&cancel())throw new OperationCanceledException();dst.Write(buffer,0,n);done+=n;if(progress!=null)progress((int)(done*100/Math.Max(1,total)));}}}}
 }
 /// <summary>
 /// Copies into a new Bitmap so the result does not depend on the memory stream, which is disposed
 /// on return.
 /// </summary>
 public static Bitmap BitmapFrom(byte[] bytes){using(var m=new MemoryStream(bytes))using(var i=Image.FromStream(m))return new Bitmap(i);}
 /// <summary>
 /// Both assets are hashed with Hash and compared with the signed lowercase fingerprints; either
 /// mismatch fails.
 /// </summary>
 public static void VerifyAssets(Claims claims,byte[] logo,byte[] icon){if(Hash(logo)!=claims.InstallerLogoSha256||Hash(icon)!=claims.AppIconSha256)throw new InvalidDataException("Brand assets do not match the signed license.");}
}
public static class Licensing {
 /// <summary>
 /// Claims are validated before signing, so a license that Verify would later reject is never
 /// produced.
 /// </summary>
 public static string Sign(Claims claims,string privateKey){Validate(claims);return SignValue(claims,privateKey);}
 /// <summary>
 /// Signs the UTF-8 JSON bytes with RSA over SHA-256 using an XML-format key that is not persisted
 /// in the key container store.
 /// </summary>
 public static string SignValue(object value,string privateKey){byte[] payload=Encoding.UTF8.GetBytes(Files.Json.Serialize(value));using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(privateKey);return Files.Json.Serialize(new LicenseEnvelope{Payload=Convert.ToBase64String(payload),Signature=Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))});}}
 public static Claims Verify(string license,string publicKey){Claims c=VerifyValue<Claims>(license,publicKey);Validate(c);return c;}
 /// <summary>
 /// The signature is checked over the decoded payload bytes before anything in them is deserialized
 /// into T.
 /// </summary>
 public static T VerifyValue<T>(string license,string publicKey){var env=Files.Json.Deserialize<LicenseEnvelope>(license);var payload=Convert.FromBase64String(env.Payload);using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(env.Signature)))throw new InvalidDataException("License signature is invalid.");}return Files.Json.Deserialize<T>(Encoding.UTF8.GetString(payload));}
 /// <summary>
 /// Checks run in order and stop at the first failure: format fields, then name, email, revision
 /// and optional service URL, then limits, then fingerprints.
 /// </summary>
 public static void Validate(Claims c){Guid g;DateTime t;if(c.Version!=1||!Guid.TryParse(c.LicenseId,out g)||!Guid.TryParse(c.BrokerId,out g)||!DateTime.TryParse(c.IssuedUtc,out t))throw new InvalidDataException("Invalid license format.");
 Files.ValidateName(c.BrokerName);Files.Email(c.AdminEmail);if(c.Revision<0)throw new InvalidDataException("Invalid release revision.");if(!string.IsNullOrEmpty(c.ServiceUrl))ValidateServiceUrl(c.ServiceUrl);
 // At least one group is required, while zero live or demo accounts is permitted.
 if(c.LiveAccounts<0||c.DemoAccounts<0||c.Groups<1||c.LiveAccounts>10000000||c.DemoAccounts>10000000||c.Groups>1000000)throw new InvalidDataException("Invalid license limits.");
 foreach(string h in new[]{c.InstallerLogoSha256,c.AppIconSha256,c.RuntimeSha256,c.LauncherSha256})if(h==null||!Regex.IsMatch(h,"^[0-9a-f]{64}$"))throw new InvalidDataException("Invalid license fingerprint.");}
 public static Uri ValidateServiceUrl(string value){Uri u;if(!Uri.TryCreate(value,UriKind.Absolute,out u)||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment)||u.AbsolutePath!="/"||(u.Scheme!="https"&&(u.Scheme!="http"||!u.IsLoopback)))throw new ArgumentException("Enter an HTTPS server origin without a path. HTTP is allowed only for loopback tests.");return u;}
 /// <summary>
 /// Usage is the current count, so with LiveAccounts 5 a live value of 4 passes and 5 throws; an
 /// unknown kind never matches the capacity tests and reaches the final ArgumentException.
 /// </summary>
 public static void RequireCapacity(Claims c,int live,int demo,int groups,string kind){if(live<0||demo<0||groups<0)throw new ArgumentException("Usage cannot be negative.");if((kind=="live"&&live>=c.LiveAccounts)||(kind=="demo"&&demo>=c.DemoAccounts)||(kind=="group"&&groups>=c.Groups))throw new InvalidOperationException("The licensed capacity has been reached.");if(kind!="live"&&kind!="demo"&&kind!="group")throw new ArgumentException("Unknown capacity type.");}
}
public static class Ui {
 /// <summary>
 /// Each helper creates a control at fixed coordinates, adds it to the parent and returns it for
 /// further setup.
 /// </summary>
 public static Label Label(Control parent,string text,int x,int y,int w,int h){var l=new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),AutoSize=false};parent.Controls.Add(l);return l;}
 public static TextBox Input(Control parent,int x,int y,int w,bool password=false){var t=new TextBox{Location=new Point(x,y),Width=w,UseSystemPasswordChar=password};parent.Controls.Add(t);return t;}
 /// <summary>
 /// Buttons share a fixed height of 27 and wire the click handler before being added.
 /// </summary>
 public static Button Button(Control parent,string text,int x,int y,int w,EventHandler action){var b=new Button{Text=text,Location=new Point(x,y),Size=new Size(w,27),UseVisualStyleBackColor=true};b.Click+=action;parent.Controls.Add(b);return b;}
 public static void Error(Exception e){MessageBox.Show(e.Message,"JalneLor",MessageBoxButtons.OK,MessageBoxIcon.Error);}
}
/// <summary>
/// Login and Password have no defaults and stay null until assigned.
/// </summary>
public sealed class FeedSettings { public string Host="203.0.113.10",Port="443",Login,Password,Target="mt5grpc3.mtapi.io:443";}
public static class Native {
 public delegate bool EnumCallback(IntPtr hwnd,IntPtr value);
 [DllImport("user32.dll")] public static extern bool EnumWindows(EnumCallback callback,IntPtr data);
 [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd,out uint pid);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] public static extern int GetClassName(IntPtr hwnd,StringBuilder name,int max);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] public static extern IntPtr GetProp(IntPtr hwnd,string name);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] public static extern bool SetProp(IntPtr hwnd,string name,IntPtr data);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] public static extern IntPtr RemoveProp(IntPtr hwnd,string name);
 [DllImport("user32.dll")] public static extern bool ShowWindowAsync(IntPtr hwnd,int command);
 [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
 [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hwnd,uint msg,IntPtr w,IntPtr l);
 [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hwnd,uint msg,IntPtr w,IntPtr l);
 /// <summary>
 /// Enumerates top-level windows, skips those owned by other processes and stops at the first whose
 /// class name matches the terminal's; returns IntPtr.Zero when none is found.
 /// </summary>
 public static IntPtr Window(int processId){IntPtr result=IntPtr.Zero;EnumWindows((h,d)=>{uint pid;GetWindowThreadProcessId(h,out pid);if((int)pid!=processId)return true;StringBuilder sb=new StringBuilder(256);GetClassName(h,sb,256);if(sb.ToString()=="MetaQuotes::MetaTrader::5.00"){result=h;return false;}return true;},IntPtr.Zero);return result;}
}
public static class TerminalWorkspace {
 /// <summary>
 /// liveupdate is created in the workspace but is not linked from the runtime folder by Prepare.
 /// </summary>
 public static readonly string[] Folders=new[]{"bases","config","liveupdate","logs","MQL5","profiles","temp","Tester"};
 /// <summary>
 /// Uppercases the origin path and lowercases the broker id before hashing, so case differences map
 /// to the same folder; the first 32 hex digits of the hash name it.
 /// </summary>
 public static string PathFor(string roaming,string origin,string brokerId){string identity=Path.GetFullPath(origin).TrimEnd('\\').ToUpperInvariant()+"\n"+brokerId.ToLowerInvariant();string digest=Files.Hash(Encoding.UTF8.GetBytes(identity));return Path.Combine(roaming,"MetaQuotes","Terminal",digest.Substring(0,32).ToUpperInvariant());}
 /// <summary>
 /// Resolves which installation a workspace belongs to: an explicit request, else the install
 /// folder itself, else for runtime release folders the recorded origin marker, then the uninstall
 /// InstallLocation, then the release folder.
 /// </summary>
 public static string Origin(string installed,string runtimeRoot,string brokerId,string requested,string publicKey){
  if(!string.IsNullOrEmpty(requested)){
  // A requested origin must hold a verifiable license for the same broker id before it is
  // accepted.
  Claims c=Licensing.Verify(File.ReadAllText(Path.Combine(requested,"broker.license.json")),publicKey);
  if(c.BrokerId!=brokerId)throw new InvalidDataException("The installation origin belongs to a different broker.");
  return Path.GetFullPath(requested);
  }
  string installation=Path.GetFullPath(installed).TrimEnd('\\');
  string runtimeReleases=Path.Combine(runtimeRoot,"releases");
  // A path counts as a runtime release if it sits under the runtime's releases folder, or under
  // the roaming terminal folder with a liveupdate\releases segment.
  bool isRuntime=installation.StartsWith(runtimeReleases+"\\",StringComparison.OrdinalIgnoreCase)||(installation.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"MetaQuotes","Terminal")+"\\",StringComparison.OrdinalIgnoreCase)&&installation.IndexOf("\\liveupdate\\releases\\",StringComparison.OrdinalIgnoreCase)>=0);
  if(!isRuntime)return installation;
  string marker=Path.Combine(runtimeRoot,"workspace-origin.txt");
  // This marker is written by Prepare, so after one Prepare run release folders resolve to the
  // origin recorded then.
  if(File.Exists(marker))return Path.GetFullPath(File.ReadAllText(marker));
  using(RegistryKey k=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BrokerTerminal-"+brokerId)){
   string location=k==null?null:k.GetValue("InstallLocation") as string;
   if(!string.IsNullOrEmpty(location))return Path.GetFullPath(location);
  }
  return installation;
 }
 /// <summary>
 /// Copies only files absent from the target, never overwriting; links inside the tree are skipped
 /// and a link at the starting folder aborts.
 /// </summary>
 static void CopyMissing(string source,string target){
  if(!Directory.Exists(source))return;
  if((File.GetAttributes(source)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Workspace migration cannot follow a directory link.");
  Directory.CreateDirectory(target);
  foreach(string file in Directory.GetFiles(source)){if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)continue;string destination=Path.Combine(target,Path.GetFileName(file));if(!File.Exists(destination))File.Copy(file,destination);}
  foreach(string directory in Directory.GetDirectories(source)){if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)continue;CopyMissing(directory,Path.Combine(target,Path.GetFileName(directory)));}
 }
 /// <summary>
 /// Builds the workspace, points each runtime data folder at it through a junction, moves legacy
 /// release data into the workspace's liveupdate folder and finally records the origin.
 /// </summary>
 public static void Prepare(string runtimeRoot,string workspace,string origin){
  Directory.CreateDirectory(workspace);foreach(string folder in Folders)Directory.CreateDirectory(Path.Combine(workspace,folder));
  string runtimeFolder=Path.Combine(runtimeRoot,"MT5ServerApi SDK","MT5Terminal","Debug");Directory.CreateDirectory(runtimeFolder);
  foreach(string folder in Folders){if(folder=="liveupdate")continue;string link=Path.Combine(runtimeFolder,folder),target=Path.Combine(workspace,folder);
   // A junction already aiming at the workspace is kept; one aiming elsewhere is removed as a link
   // only. A real folder has its missing files merged into the workspace and is then moved to a
   // uniquely named backup, so nothing is deleted.
   if(Directory.Exists(link)){if((File.GetAttributes(link)&FileAttributes.ReparsePoint)!=0){if(Junction.Target(link).Equals(Path.GetFullPath(target),StringComparison.OrdinalIgnoreCase))continue;Directory.Delete(link,false);}else{CopyMissing(link,target);string backup=Path.Combine(runtimeRoot,"workspace-migration-backup",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"),folder);Directory.CreateDirectory(Path.GetDirectoryName(backup));Directory.Move(link,backup);}}
   Junction.Create(link,target);
  }
  string updateData=Path.Combine(workspace,"liveupdate"),old=Path.Combine(runtimeRoot,"releases");
  // Moves legacy releases only when the workspace has none yet, so existing workspace data is
  // never replaced.
  if(Directory.Exists(old)&&!Directory.Exists(Path.Combine(updateData,"releases")))Directory.Move(old,Path.Combine(updateData,"releases"));
  string oldActive=Path.Combine(runtimeRoot,"active-release.json");
  if(File.Exists(oldActive)&&!File.Exists(Path.Combine(updateData,"active-release.json")))File.Copy(oldActive,Path.Combine(updateData,"active-release.json"));
  // Markers are written last, after linking and migration have run without throwing; the runtime
  // marker is UTF-8 without a byte-order mark, the workspace copy UTF-16 with one.
  Files.Atomic(Path.Combine(runtimeRoot,"workspace-origin.txt"),Encoding.UTF8.GetBytes(Path.GetFullPath(origin)));Files.Atomic(Path.Combine(workspace,"origin.txt"),Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(Path.GetFullPath(origin))).ToArray());
 }
}
public static class Junction {
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,StringBuilder path,uint length,uint flags);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle,uint code,byte[] input,int inputSize,byte[] output,int outputSize,out int returned,IntPtr overlapped);
 /// <summary>
 /// Resolves a path through the file system to its final form and strips the long-path prefix, e.g.
 /// \\?\C:\W becomes C:\W and \\?\UNC\srv\x becomes \\srv\x.
 /// </summary>
 public static string PhysicalPath(string path){using(var h=CreateFile(path,0,7,IntPtr.Zero,3,0x02000000,IntPtr.Zero)){if(h.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());var sb=new StringBuilder(32768);uint n=GetFinalPathNameByHandle(h,sb,(uint)sb.Capacity,0);if(n==0||n>=sb.Capacity)throw new Win32Exception(Marshal.GetLastWin32Error());string v=sb.ToString();if(v.StartsWith(@"\\?\UNC\"))return @"\\"+v.Substring(8);return v.StartsWith(@"\\?\")?v.Substring(4):v;}}
 static Microsoft.Win32.SafeHandles.SafeFileHandle Open(string path,bool write)
 {
  // write selects the access Create needs to set the link data; Target opens without requesting
  // access.
  var h=CreateFile(path,(uint)(write?0x40000000:0),7,IntPtr.Zero,3,0x02200000,IntPtr.Zero);
  if(h.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());
  return h;
 }
 /// <summary>
 /// Turns an empty or newly created folder into a directory link by writing a reparse buffer: tag,
 /// data length, substitute and print name offsets and lengths, then both names.
 /// </summary>
 public static void Create(string path,string target)
 {
  target=Path.GetFullPath(target).TrimEnd('\\');
  Directory.CreateDirectory(path);
  // The substitute name carries the \??\ prefix that Target later checks and removes; the print
  // name is the bare path.
  byte[] name=Encoding.Unicode.GetBytes(@"\??\"+target),print=Encoding.Unicode.GetBytes(target);
  // Layout for target C:\W: an 8-byte name (16 bytes) and a 4-byte print name (8 bytes) give
  // 16+16+2+8+2 = 44 bytes, with data length 36 and print offset 18; each name is followed by a
  // two-byte terminator.
  byte[] b=new byte[16+name.Length+2+print.Length+2];
  Array.Copy(BitConverter.GetBytes(0xA0000003),b,4);
  Array.Copy(BitConverter.GetBytes((ushort)(b.Length-8)),0,b,4,2);
  Array.Copy(BitConverter.GetBytes((ushort)name.Length),0,b,10,2);
  Array.Copy(BitConverter.GetBytes((ushort)(name.Length+2)),0,b,12,2);
  Array.Copy(BitConverter.GetBytes((ushort)print.Length),0,b,14,2);
  Array.Copy(name,0,b,16,name.Length);
  Array.Copy(print,0,b,18+name.Length,print.Length);
  int r;using(var h=Open(path,true))if(!DeviceIoControl(h,0x000900A4,b,b.Length,null,0,out r,IntPtr.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());
 }
 /// <summary>
 /// Reads the link's reparse buffer and returns its substitute name without the \??\ prefix, so for
 /// a link made by Create the result equals the target it was given.
 /// </summary>
 public static string Target(string path)
 {
  byte[] b=new byte[16384];int r;
  using(var h=Open(path,false))if(!DeviceIoControl(h,0x000900A8,null,0,b,b.Length,out r,IntPtr.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());
  // Only the tag that Create writes is accepted; any other kind of link throws.
  if(BitConverter.ToUInt32(b,0)!=0xA0000003)throw new InvalidDataException("Unexpected workspace directory link.");
  int offset=BitConverter.ToUInt16(b,8),length=BitConverter.ToUInt16(b,10);
  // The substitute name starts at 16 plus its stored offset, which Create leaves at 0.
  string t=Encoding.Unicode.GetString(b,16+offset,length);
  if(!t.StartsWith(@"\??\"))throw new InvalidDataException("Invalid workspace directory link.");
  return t.Substring(4);
 }
}
}
