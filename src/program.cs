/*
 * Launches a licensed broker terminal. It first checks a signed license, the launcher's own hash
 * and the asset hashes. Then it either serves a one-off command-line mode, hands off to a newer
 * cached launcher, or unpacks the runtime zip into per-user data and workspace folders and starts
 * the terminal. While the terminal runs, a per-user mutex keeps one launcher per broker, Python
 * feed workers are tied to Job objects, and a timer-driven message loop reads window properties
 * and a named event to run update checks and restarts. Main sets DataRoot, Workspace, UpdateRoot
 * and InstallOrigin in that order, and the helpers read them, so helpers must not run earlier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace JalneLor {
public static class LauncherProgram {
    /// <summary>
    /// Installed is the launcher's own folder. The other paths stay null until Main assigns them.
    /// </summary>
    static string Installed=AppDomain.CurrentDomain.BaseDirectory,DataRoot,Workspace,UpdateRoot,InstallOrigin;
    /// <summary>
    /// Workers and Jobs are kept so Main's outer finally can dispose every job and kill any worker
    /// still running, including when startup throws.
    /// </summary>
    static readonly List<Process> Workers=new List<Process>();
    static readonly List<Job> Jobs=new List<Job>();
    /// <summary>
    /// The event name is scoped by broker id and user name, so a second launcher started with
    /// --check-updates can wake this user's running launcher and no other.
    /// </summary>
    static string CheckEvent(string brokerId) { return "Local\\BrokerUpdateCheck-"+brokerId+"-"+Environment.UserName; }
    static string InstallationArguments { get { return "--installation-root "+Quote(InstallOrigin); } }
    /// <summary>
    /// There is no escaping, so any double quote is rejected. Trailing backslashes are trimmed
    /// because a backslash before the closing quote would escape it when Windows parses arguments;
    /// for example C:\Data\ becomes "C:\Data".
    /// </summary>
    public static string Quote(string value) { if(value.Contains("\"")) throw new ArgumentException("Invalid process argument."); return "\""+value.TrimEnd('\\')+"\""; }
    /// <summary>
    /// With no shell and a hidden window, entries in env overwrite same-named inherited variables
    /// for the child only.
    /// </summary>
    static Process Start(string exe,string args,string cwd,Dictionary<string,string> env) {
     var info=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=cwd,WindowStyle=ProcessWindowStyle.Hidden};
     if(env!=null) foreach(var pair in env) info.EnvironmentVariables[pair.Key]=pair.Value;
     return Process.Start(info);
    }
    static void Worker(string script,Dictionary<string,string> environment) {
     // The job joins Jobs before the process starts, so it is disposed even if assignment fails. A
     // worker that cannot be assigned is killed and never reaches Workers.
     var job=new Job();Jobs.Add(job);
     var process=Start(Path.Combine(DataRoot,"python","pythonw.exe"),Quote(Path.Combine(DataRoot,"mt5grpc",script)),DataRoot,environment);
     if(!job.Assign(process)) {process.Kill();throw new InvalidOperationException("Could not supervise the feed worker.");}
     Workers.Add(process);
    }
    [STAThread] public static void Main(string[] args) {
     Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
     string refresh=null;
     try {
      // Preview mode runs before any license check. Passing --light makes the dark flag false.
      if(args.Contains("--preview-liveupdate")) { using(var preview=new LiveUpdateForm(null,!args.Contains("--light"))) preview.ShowDialog(); return; }
      string publicKey=Encoding.UTF8.GetString(Files.Resource("issuer-public.xml"));
      Claims c=Licensing.Verify(File.ReadAllText(Path.Combine(Installed,"broker.license.json")),publicKey);
      // The running executable must hash to the signed value before any other file is trusted.
      if(Files.HashFile(Application.ExecutablePath)!=c.LauncherSha256) throw new InvalidDataException("The launcher does not match the signed license.");
      Files.VerifyAssets(c,File.ReadAllBytes(Path.Combine(Installed,"broker-logo.png")),File.ReadAllBytes(Path.Combine(Installed,"terminal.ico")));
      // DataRoot is set before the early-return modes because --configure-feed and --uninstall
      // need it, though neither reaches the runtime extraction.
      DataRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BrokerTerminals",c.BrokerId);
      if(args.Contains("--license-info")) {MessageBox.Show(Files.Json.Serialize(c),"Signed broker license");return;}
      if(args.Contains("--uninstall")) {Uninstall(c,args.Contains("--elevated-uninstall"));return;}
      if(args.Contains("--configure-feed")) {Directory.CreateDirectory(DataRoot); ConfigureFeed(); return;}
      // This mutex name matches the one in Uninstall, so uninstall refuses while a launcher holds
      // it. If created is false, another launcher already owns it.
      bool created;using(var mutex=new Mutex(true,"Local\\BrokerTerminal-"+c.BrokerId+"-"+Environment.UserName,out created)) {
       if(!created) {
        // If the running launcher has not yet created the event (it is still starting the
        // terminal), the missing handle is ignored and only its window is brought forward.
        if(args.Contains("--check-updates")) try { using(var signal=EventWaitHandle.OpenExisting(CheckEvent(c.BrokerId))) signal.Set(); } catch(WaitHandleCannotBeOpenedException) {}
        ShowRunning();return;
       }
       try {
       int installAt=Array.IndexOf(args,"--installation-root");
       // The --installation-root value is used only when another argument follows the flag;
       // otherwise null is passed on.
       string installationRoot=installAt>=0&&installAt+1<args.Length?args[installAt+1]:null;
       InstallOrigin=TerminalWorkspace.Origin(Installed,DataRoot,c.BrokerId,installationRoot,publicKey);
       Workspace=TerminalWorkspace.PathFor(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),InstallOrigin,c.BrokerId);
       // Workspace is replaced by its physical path after creation, because Prepare compares
       // extracted targets against this exact prefix.
       Directory.CreateDirectory(Workspace);Workspace=Junction.PhysicalPath(Workspace);TerminalWorkspace.Prepare(DataRoot,Workspace,InstallOrigin);
       UpdateRoot=Path.Combine(Workspace,"liveupdate");
       string latest=Updates.Cached(UpdateRoot,c,publicKey);
       // --check-updates forces a refresh. A null result means nothing newer, and OK in the dialog
       // sets the new folder's launcher as the one to start after cleanup.
       if(args.Contains("--check-updates")) {
        latest=Updates.Refresh(Installed,UpdateRoot,c,publicKey);
        if(latest==null) MessageBox.Show("The latest available version is already installed.","LiveUpdate");
        else using(var update=UpdateDialog()) if(update.ShowDialog()==DialogResult.OK) refresh=Path.Combine(latest,"TerminalLauncher.exe");
       } else if(latest!=null && !Path.GetFullPath(latest).TrimEnd('\\').Equals(Path.GetFullPath(Installed).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) {
        // A cached version in a different folder (full paths compared case-insensitively, trailing
        // backslash ignored) takes over; this launcher runs nothing and just starts that one.
        refresh=Path.Combine(latest,"TerminalLauncher.exe");
       } else {
       string package=Path.Combine(Installed,"runtime.zip");
       // The runtime package must match the signed hash before any entry is extracted.
       if(Files.HashFile(package)!=c.RuntimeSha256) throw new InvalidDataException("Runtime integrity verification failed.");
       Prepare(package,c);
       // Verification mode writes its JSON record only after a successful Prepare, then returns
       // without starting the terminal.
       if(args.Contains("--verify-installation")) {
        Files.WriteJson(Path.Combine(Workspace,"config","installation-check.json"),new {ok=true,runtime=c.RuntimeSha256,broker=c.BrokerId});
        return;
       }
       // A true result means a restart was requested, so the launcher in InstallOrigin is started
       // again.
       if(RunTerminal(c,publicKey,!args.Contains("--skip-initial-update"))) refresh=Path.Combine(InstallOrigin,"TerminalLauncher.exe");
       }
       } finally { mutex.ReleaseMutex(); }
      }
     } catch(Exception ex) { Ui.Error(ex);
     } finally { foreach(var job in Jobs) job.Dispose(); foreach(var process in Workers) try{if(!process.HasExited)process.Kill();process.Dispose();}catch{} }
     // This runs after the inner finally has released the mutex, so the started launcher can take
     // it.
     if(refresh!=null) Process.Start(new ProcessStartInfo(refresh,InstallationArguments){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(refresh)});
    }
    /// <summary>
    /// The icon is cloned so the form keeps its own copy after the original is disposed.
    /// </summary>
    static LiveUpdateForm UpdateDialog(IntPtr terminal=default(IntPtr)) {
     bool dark=LiveUpdateTheme.IsDark(terminal,Workspace);
     string path=Path.Combine(Installed,"terminal.ico");
     if(!File.Exists(path)) return new LiveUpdateForm(null,dark);
     using(var original=new Icon(path)) return new LiveUpdateForm((Icon)original.Clone(),dark);
    }
    /// <summary>
    /// Entries under the Debug prefix whose first segment is listed in TerminalWorkspace.Folders go
    /// to Workspace with the prefix stripped; everything else keeps its full relative path under
    /// DataRoot. For example, if Folders contains "config", "MT5ServerApi
    /// SDK/MT5Terminal/Debug/config/a.ini" maps to Workspace\config\a.ini.
    /// </summary>
    static string RuntimePath(string relative) {
     const string prefix="MT5ServerApi SDK/MT5Terminal/Debug/";
     if(relative.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) {
      string item=relative.Substring(prefix.Length);
      int slash=item.IndexOf('/');
      string first=slash<0?item:item.Substring(0,slash);
      if(TerminalWorkspace.Folders.Contains(first)) return Files.SafePath(Workspace,item);
     }
     return Files.SafePath(DataRoot,relative);
    }
    static void Prepare(string package,Claims c) {
     string marker=Path.Combine(DataRoot,".runtime-version");
     // Full extraction happens when the marker is missing or holds a different runtime hash.
     bool update=!File.Exists(marker)||File.ReadAllText(marker)!=c.RuntimeSha256;
     Directory.CreateDirectory(DataRoot);
     using(var stream=File.OpenRead(package)) using(var archive=new ZipArchive(stream,ZipArchiveMode.Read))
      foreach(var entry in archive.Entries) {
       string target=RuntimePath(entry.FullName);
       // Workspace files are copied even when the runtime is unchanged, but only if they are
       // absent, so existing user settings are never overwritten. DataRoot files are rewritten
       // only on update.
       bool settingsFile=target.StartsWith(Workspace.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase);
       if(update||settingsFile) {
        if(entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
        else if(!settingsFile||!File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(target));using(var input=entry.Open())using(var output=File.Create(target))input.CopyTo(output);}
       }
      }
     // The marker is written only after every entry is handled, so an interrupted extraction
     // repeats on the next launch.
     File.WriteAllText(marker,c.RuntimeSha256);
     Dictionary<string,string> hashes;
     // The zip is reopened to read runtime-hashes.json. Every listed file must exist and match its
     // hash or the launch stops, and that includes Workspace files.
     using(var stream=File.OpenRead(package)) using(var archive=new ZipArchive(stream,ZipArchiveMode.Read)) using(var reader=new StreamReader(archive.GetEntry("runtime-hashes.json").Open()))
      hashes=Files.Json.Deserialize<Dictionary<string,string>>(reader.ReadToEnd());
     foreach(var item in hashes) {
      string target=RuntimePath(item.Key);
      if(!File.Exists(target)||Files.HashFile(target)!=item.Value) throw new InvalidDataException("Runtime file has changed: "+item.Key);
     }
     string debug=Path.Combine(DataRoot,"MT5ServerApi SDK","MT5Terminal","Debug");
     // The branded icon is copied over the Debug folder's copy on every run.
     File.Copy(Path.Combine(Installed,"terminal.ico"),Path.Combine(debug,"terminal.ico"),true);
    }
    /// <summary>
    /// Windows are enumerated until one belongs to a process whose main module is the terminal
    /// executable. That window is restored (show command 9) and brought forward, and returning
    /// false ends the enumeration. Processes that cannot be inspected are skipped.
    /// </summary>
    static void ShowRunning() { Native.EnumWindows(delegate(IntPtr h,IntPtr d){uint pid;Native.GetWindowThreadProcessId(h,out pid);
      try{using(var p=Process.GetProcessById((int)pid))if(p.MainModule.FileName.Equals(Path.Combine(DataRoot,"MT5ServerApi SDK","MT5Terminal","Debug","MT5Terminal.exe"),StringComparison.OrdinalIgnoreCase)){Native.ShowWindowAsync(h,9);Native.SetForegroundWindow(h);return false;}}catch{}
      return true;},IntPtr.Zero); }
    /// <summary>
    /// Reporting is fire-and-forget on the thread pool, and any failure is swallowed. With no
    /// ServiceUrl it does nothing.
    /// </summary>
    static void ReportTerminal(Claims c,string device,string status,string error) {
     if(string.IsNullOrEmpty(c.ServiceUrl)) return;
     Task.Run(delegate(){try{
      var request=Updates.Request(c.ServiceUrl.TrimEnd('/')+"/v1/terminal-status",File.ReadAllText(Path.Combine(Installed,"broker.license.json")),null,"POST");request.ContentType="application/json";
      byte[] body=Encoding.UTF8.GetBytes(Files.Json.Serialize(new{device=device,revision=c.Revision,status=status,error=error??""}));request.ContentLength=body.Length;
      using(var output=request.GetRequestStream()) output.Write(body,0,body.Length);
      Updates.Read(request);
     }catch{}});
    }
    static bool RunTerminal(Claims c,string publicKey,bool initialCheck) {
     var terminalEnvironment=BrokerBrand.EnvironmentFor(c);
     terminalEnvironment["OBRIREL_DEFER_SHOW"]="1";
     terminalEnvironment["OBRIREL_NATIVE_BRIDGE"]="1";
     terminalEnvironment["PYTHONPATH"]=DataRoot;
     terminalEnvironment["MT5_TERMINAL_DATA_PATH"]=Workspace;
     string devicePath=Path.Combine(Workspace,"config","terminal-device.txt");
     // The device id persists in the workspace. A new one is generated only when the file is
     // missing or does not parse as a Guid.
     Guid device;if(!File.Exists(devicePath)||!Guid.TryParse(File.ReadAllText(devicePath),out device)) {device=Guid.NewGuid();File.WriteAllText(devicePath,device.ToString());}
     string deviceId=device.ToString();terminalEnvironment["MT5_TERMINAL_DEVICE"]=deviceId;terminalEnvironment["MT5_TERMINAL_REVISION"]=c.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
     string settingsPath=Path.Combine(DataRoot,"feed-settings.dpapi");
     bool enabled=false;
     // A service URL takes precedence over local feed settings. The gRPC target is the validated
     // host:port, and the insecure flag is 1 only for plain http to a loopback host.
     if(!string.IsNullOrEmpty(c.ServiceUrl)) {
      var service=Licensing.ValidateServiceUrl(c.ServiceUrl);
      terminalEnvironment["MT5_BROKER_GATEWAY"]="1";
      terminalEnvironment["MT5_BROKER_SERVICE_URL"]=c.ServiceUrl;
      terminalEnvironment["MT5_BROKER_LICENSE"]=Convert.ToBase64String(Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(Installed,"broker.license.json"))));
      terminalEnvironment["MT5_LOGIN"]="0";
      terminalEnvironment["MT5_PASSWORD"]="";
      terminalEnvironment["MT5_HOST"]="";
      terminalEnvironment["MT5_PORT"]="443";
      terminalEnvironment["MT5_GRPC_TARGET"]=service.Host+":"+service.Port;
      terminalEnvironment["MT5_GATEWAY_INSECURE"]=service.Scheme=="http"&&service.IsLoopback?"1":"0";
      enabled=true;
     } else if(File.Exists(settingsPath)) {
      // The settings are decrypted with DPAPI at CurrentUser scope, so only the Windows user who
      // saved them can read them.
      var settings=Files.Json.Deserialize<FeedSettings>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(settingsPath),null,DataProtectionScope.CurrentUser)));
      terminalEnvironment["MT5_LOGIN"]=settings.Login;terminalEnvironment["MT5_PASSWORD"]=settings.Password;
      terminalEnvironment["MT5_HOST"]=settings.Host;terminalEnvironment["MT5_PORT"]=settings.Port;terminalEnvironment["MT5_GRPC_TARGET"]=settings.Target;
      enabled=true;
     }
     string optionsPath=Path.Combine(Installed,"install-options.json");
     // The proxy is set under both upper- and lower-case variable names, so tools that read either
     // spelling pick it up.
     if(File.Exists(optionsPath)) { var options=Files.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(optionsPath));object proxy; if(options.TryGetValue("Proxy",out proxy)&&!string.IsNullOrEmpty(proxy as string)) {terminalEnvironment["HTTPS_PROXY"]=(string)proxy;terminalEnvironment["HTTP_PROXY"]=(string)proxy;terminalEnvironment["https_proxy"]=(string)proxy;terminalEnvironment["http_proxy"]=(string)proxy;} }
     string debug=Path.Combine(DataRoot,"MT5ServerApi SDK","MT5Terminal","Debug");
     Process terminal=Start(Path.Combine(debug,"MT5Terminal.exe"),"",debug,terminalEnvironment);
     bool workersStarted=false;
     bool restart=false;
     try {
      var deadline=DateTime.UtcNow.AddSeconds(25);IntPtr window=IntPtr.Zero;
      // The launcher polls every 100 ms for up to 25 seconds for the terminal's window and fails
      // at once if the terminal exits.
      while(DateTime.UtcNow<deadline) { if(terminal.HasExited) throw new InvalidOperationException("The terminal exited during startup.");window=Native.Window(terminal.Id);if(window!=IntPtr.Zero)break;Thread.Sleep(100); }
      if(window==IntPtr.Zero) throw new InvalidOperationException("The terminal window did not start.");
      deadline=DateTime.UtcNow.AddSeconds(30);
      // Attach only after the terminal has published its first complete UI.
      while(Native.GetProp(window,"ObriRel.StartupGraphicsReady")==IntPtr.Zero) { if(terminal.HasExited||DateTime.UtcNow>deadline) throw new InvalidOperationException("The terminal interface did not become ready.");Thread.Sleep(100); }
      // The terminal chooses its show command through a window property. Values outside 1 to 11
      // fall back to 5.
      int showCommand=Native.GetProp(window,"ObriRel.StartupShowCommand").ToInt32();Native.ShowWindowAsync(window,showCommand>=1&&showCommand<=11?showCommand:5);
      // This is set before the workers start, so once the window is shown the finally no longer
      // kills the terminal, even if a worker fails to start.
      workersStarted=true;
      Native.SetProp(window,"ObriRel.ManagedLauncher",new IntPtr(1));
      Worker("toolbox_feed.py",terminalEnvironment);
      // Without a feed, only the toolbox worker runs, and a note telling the user how to configure
      // one is written instead.
      if(enabled) Worker("feed_supervisor.py",terminalEnvironment); else File.WriteAllText(Path.Combine(Workspace,"config","feed-configuration.txt"),"Market data is not configured. Run TerminalLauncher.exe --configure-feed to enter your own authorized provider credentials.");
      using(var signal=new EventWaitHandle(false,EventResetMode.AutoReset,CheckEvent(c.BrokerId)))
      using(var ui=new Control())
      using(var context=new ApplicationContext()) {
       var timer=new System.Windows.Forms.Timer{Interval=250};
       try {
       // Reading Handle forces the handle to be created, so BeginInvoke from the background update
       // task has a window to post to.
       ui.CreateControl();IntPtr forceHandle=ui.Handle;
       bool checking=false,prompt=false;string notified=null;
       // The first check runs at once when initialCheck is set, otherwise after five minutes.
       DateTime next=initialCheck?DateTime.UtcNow:DateTime.UtcNow.AddMinutes(5);DateTime requestedClose=DateTime.MaxValue;
       DateTime nextReport=DateTime.MinValue;string updateStatus="running";string updateError=null;
       // The checking flag stops overlapping checks. Refresh runs on the thread pool and its
       // result is marshalled back to the UI thread, where the next check is scheduled five
       // minutes out.
       Action check=delegate() {
        if(checking||string.IsNullOrEmpty(c.ServiceUrl)) return;checking=true;updateStatus="checking";ReportTerminal(c,deviceId,updateStatus,null);
        Task.Run(delegate() {
         string latest=null;Exception error=null;
         try {latest=Updates.Refresh(Installed,UpdateRoot,c,publicKey);}catch(Exception failed){error=failed;}
         if(ui.IsDisposed||terminal.HasExited) return;
         try {ui.BeginInvoke(new Action(delegate(){
          checking=false;next=DateTime.UtcNow.AddMinutes(5);
          // On failure, only the exception type name is reported and appended as a timestamped
          // line to the update status file, with no prompt.
          if(error!=null) {updateStatus="error";updateError=error.GetType().Name;ReportTerminal(c,deviceId,updateStatus,updateError);File.WriteAllText(Path.Combine(UpdateRoot,"update-status.txt"),DateTime.UtcNow.ToString("o")+" Update check unavailable: "+error.GetType().Name);return;}
          updateStatus=latest==null?"running":"downloaded";updateError=null;ReportTerminal(c,deviceId,updateStatus,null);
          // No prompt appears for a version already offered, while a prompt is open, or after the
          // terminal has exited.
          if(latest==null||latest==notified||prompt||terminal.HasExited) return;notified=latest;prompt=true;
          // Accepting sets restart and posts a close message (0x10) to the terminal. The timer
          // then sees the exit and ends the loop, so RunTerminal returns true.
          using(var update=UpdateDialog(window)) if(update.ShowDialog(new TerminalOwner(window))==DialogResult.OK && !terminal.HasExited) {updateStatus="restarting";ReportTerminal(c,deviceId,updateStatus,null);restart=true;requestedClose=DateTime.UtcNow;Native.PostMessage(window,0x10,IntPtr.Zero,IntPtr.Zero);} else {updateStatus="later";ReportTerminal(c,deviceId,updateStatus,null);}prompt=false;
         }));}catch(InvalidOperationException){}
        });
       };
       timer.Tick+=delegate{
        // When the terminal exits, every open form is closed and the loop ends, which lets
        // RunTerminal return.
        if(terminal.HasExited) {foreach(Form openForm in Application.OpenForms.Cast<Form>().ToArray())openForm.Close();context.ExitThread();return;}
        // The terminal can ask for a restart through a window property. The property is removed so
        // the request is handled only once.
        if(Native.GetProp(window,"ObriRel.RestartRequested")!=IntPtr.Zero) {Native.RemoveProp(window,"ObriRel.RestartRequested");restart=true;requestedClose=DateTime.UtcNow;Native.PostMessage(window,0x10,IntPtr.Zero,IntPtr.Zero);}
        // A status heartbeat is sent at most every 60 seconds.
        if(DateTime.UtcNow>=nextReport) {nextReport=DateTime.UtcNow.AddSeconds(60);ReportTerminal(c,deviceId,updateStatus,updateError);}
        // If the terminal has not closed within 30 seconds of a requested restart, the request is
        // dropped and notified is cleared so the update can be offered again.
        if(restart && DateTime.UtcNow-requestedClose>TimeSpan.FromSeconds(30)) {restart=false;notified=null;}
        // A signal from a second launcher forces a check and clears notified, so an
        // already-offered version is shown again.
        if(signal.WaitOne(0)) { notified=null;check(); return; }
        if(DateTime.UtcNow>=next) {
         check();
        }
       };
       timer.Start();Application.Run(context);timer.Stop();
       } finally { timer.Dispose(); }
      }
      // restart is read after the loop ends and reflects any request made while it ran.
      return restart;
     } finally { if(!workersStarted && !terminal.HasExited) terminal.Kill(); terminal.Dispose(); }
    }
    static void ConfigureFeed() {
     // Saved values prefill the form, so an edit does not require re-entering every field.
     var existing=new FeedSettings();string path=Path.Combine(DataRoot,"feed-settings.dpapi");
     if(File.Exists(path)) existing=Files.Json.Deserialize<FeedSettings>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)));
     using(var form=new Form{Text="Market data provider",ClientSize=new System.Drawing.Size(530,330),Font=new System.Drawing.Font("Segoe UI",10F),FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterScreen,MaximizeBox=false}) {
      Ui.Label(form,"Enter your own authorized gRPC provider credentials.",22,20,485,30);
      string[] names={"Login","Password","Broker host","Broker port","gRPC target"}; string[] values={existing.Login,existing.Password,existing.Host,existing.Port,existing.Target};
      var boxes=new TextBox[5];
      // The fifth argument to Ui.Input is true only for the Password row.
      for(int i=0;i<5;i++){Ui.Label(form,names[i],22,65+i*40,150,27);boxes[i]=Ui.Input(form,179,65+i*40,326,i==1);boxes[i].Text=values[i];}
      // Login must be a positive integer, the password non-blank and the port between 1 and 65535.
      // Host and target are only trimmed. On error the dialog stays open.
      Ui.Button(form,"Save",380,280,125,(s,e)=>{try{long login;int port;if(!long.TryParse(boxes[0].Text,out login)||login<=0||string.IsNullOrWhiteSpace(boxes[1].Text)||!int.TryParse(boxes[3].Text,out port)||port<1||port>65535) throw new ArgumentException("Enter a valid login, password and port.");var settings=new FeedSettings{Login=boxes[0].Text,Password=boxes[1].Text,Host=boxes[2].Text.Trim(),Port=boxes[3].Text,Target=boxes[4].Text.Trim()};Files.Atomic(path,ProtectedData.Protect(Encoding.UTF8.GetBytes(Files.Json.Serialize(settings)),null,DataProtectionScope.CurrentUser));form.DialogResult=DialogResult.OK;}catch(Exception failed){Ui.Error(failed);}});
      form.ShowDialog();
     }
    }
    static void Uninstall(Claims c,bool elevated) {
     string root=Path.GetFullPath(Installed).TrimEnd('\\');
     var markerPath=Path.Combine(root,"suite-marker.json");
     // The install folder's marker must contain exactly this broker id before anything is removed.
     if(!File.Exists(markerPath)||File.ReadAllText(markerPath)!=c.BrokerId) throw new InvalidDataException("The installation marker does not match this broker.");
     if(!elevated && MessageBox.Show("Uninstall "+c.BrokerName+" MT5 Terminal?\n\nYour personal workspace and data will be kept.","Uninstall",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
     // The mutex is taken and released at once, only to prove no launcher for this broker and user
     // is running.
     bool created;using(var mutex=new Mutex(true,"Local\\BrokerTerminal-"+c.BrokerId+"-"+Environment.UserName,out created)) {
      if(!created) throw new InvalidOperationException("Close the terminal before uninstalling.");
      mutex.ReleaseMutex();
     }
     string probe=Path.Combine(root,".uninstall-probe");
     // A probe file tests write access. If access is denied, the launcher restarts itself elevated
     // with the elevated flag, which skips the confirmation, and this instance stops.
     try { using(File.Create(probe)) {} File.Delete(probe); }
     catch(UnauthorizedAccessException) { Process.Start(new ProcessStartInfo(Path.Combine(root,"TerminalLauncher.exe"),"--uninstall --elevated-uninstall"){UseShellExecute=true,Verb="runas"});return; }
     string group=c.BrokerName+" MT5 Terminal";string optionsPath=Path.Combine(root,"install-options.json");
     // A ProgramGroup from the install options replaces the default group name before it is
     // validated.
     if(File.Exists(optionsPath)) {var options=Files.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(optionsPath));group=(string)options["ProgramGroup"];}
     Files.ValidateName(group);
     foreach(string shortcut in new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),c.BrokerName+" MT5 Terminal.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),group,c.BrokerName+" MT5 Terminal.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),group,"Uninstall.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),group,"Check for updates.lnk")})
      if(File.Exists(shortcut)) File.Delete(shortcut);
     // Passing false means a missing uninstall key raises no error.
     Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BrokerTerminal-"+c.BrokerId,false);
     string helperPath=Path.Combine(Path.GetTempPath(),"BrokerUninstall-"+Guid.NewGuid().ToString("N")+".ps1");
     // Single quotes are doubled because the values go into PowerShell single-quoted literals.
     string escaped=root.Replace("'","''"),escapedHelper=helperPath.Replace("'","''");
     // The helper waits for this process to exit, checks the marker again, deletes the install
     // folder recursively and then deletes itself, because the folder cannot be removed while the
     // launcher runs from it.
     File.WriteAllText(helperPath,"$ErrorActionPreference='Stop'\n"+
      "Wait-Process -Id "+Process.GetCurrentProcess().Id+" -ErrorAction SilentlyContinue\n"+
      "$target='"+escaped+"'\n$marker=Join-Path $target 'suite-marker.json'\n"+
      "if ((Test-Path -LiteralPath $marker) -and ([IO.File]::ReadAllText($marker) -eq '"+c.BrokerId.Replace("'","''")+"')) { Remove-Item -LiteralPath $target -Recurse -Force }\n"+
      "Remove-Item -LiteralPath '"+escapedHelper+"' -Force\n");
     Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -File "+Quote(helperPath)){UseShellExecute=false,CreateNoWindow=true});
    }
    /// <summary>
    /// Wrapping the terminal's raw handle lets the update dialog be owned by the terminal window.
    /// </summary>
    sealed class TerminalOwner:IWin32Window { public IntPtr Handle {get;private set;} public TerminalOwner(IntPtr handle){Handle=handle;} }
}}
