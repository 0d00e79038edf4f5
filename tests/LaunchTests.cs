using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JalneLor;
using Xunit;

public class WorkspaceTests {
    [Fact]
    public void PrepareLinksTheRuntimeFoldersToTheWorkspace() {
        string runtime = Support.Temp(), workspace = Support.Temp(), origin = Support.Temp(), elsewhere = Support.Temp();
        string debug = Path.Combine(runtime, "MT5ServerApi SDK", "MT5Terminal", "Debug");
        // A real folder with a file the workspace lacks and one it has, a stale link, old releases.
        Directory.CreateDirectory(Path.Combine(debug, "config"));
        File.WriteAllText(Path.Combine(debug, "config", "new.ini"), "runtime");
        File.WriteAllText(Path.Combine(debug, "config", "kept.ini"), "runtime");
        Directory.CreateDirectory(Path.Combine(workspace, "config"));
        File.WriteAllText(Path.Combine(workspace, "config", "kept.ini"), "workspace");
        Junction.Create(Path.Combine(debug, "logs"), elsewhere);
        Directory.CreateDirectory(Path.Combine(runtime, "releases", "3"));
        File.WriteAllText(Path.Combine(runtime, "active-release.json"), "{}");

        TerminalWorkspace.Prepare(runtime, workspace, origin);
        TerminalWorkspace.Prepare(runtime, workspace, origin);

        foreach (string folder in TerminalWorkspace.Folders.Where(f => f != "liveupdate"))
            Assert.Equal(Path.Combine(workspace, folder), Junction.Target(Path.Combine(debug, folder)));
        Assert.False(Directory.Exists(Path.Combine(debug, "liveupdate")));
        Assert.Equal("runtime", File.ReadAllText(Path.Combine(debug, "config", "new.ini")));
        Assert.Equal("workspace", File.ReadAllText(Path.Combine(workspace, "config", "kept.ini")));
        string backup = Directory.GetDirectories(Path.Combine(runtime, "workspace-migration-backup")).Single();
        Assert.Equal("runtime", File.ReadAllText(Path.Combine(backup, "config", "kept.ini")));
        Assert.True(Directory.Exists(elsewhere));
        Assert.True(Directory.Exists(Path.Combine(workspace, "liveupdate", "releases", "3")));
        Assert.True(File.Exists(Path.Combine(workspace, "liveupdate", "active-release.json")));
        Assert.Equal(origin, File.ReadAllText(Path.Combine(runtime, "workspace-origin.txt")));
        Assert.Equal(origin, File.ReadAllText(Path.Combine(workspace, "origin.txt"), Encoding.Unicode));
    }

    [Fact]
    public void OriginRefusesAnotherBrokersFolder() {
        Claims c = Support.Claims();
        string own = Support.Install(Support.Claims(c.BrokerId)), foreign = Support.Install(Support.Claims());
        Assert.Equal(own, TerminalWorkspace.Origin(Support.Temp(), Support.Temp(), c.BrokerId, own, Support.PublicKey));
        Assert.Throws<InvalidDataException>(() => TerminalWorkspace.Origin(Support.Temp(), Support.Temp(), c.BrokerId, foreign, Support.PublicKey));
    }
}

public class LaunchTests {
    const string Debug = "MT5ServerApi SDK/MT5Terminal/Debug/";

    /// <summary>
    /// runtime.zip as RuntimePath expects it, made of the stand-ins: the terminal, pythonw and the
    /// feed scripts, a workspace settings file and runtime-hashes.json.
    /// </summary>
    static byte[] Runtime() {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        var files = new Dictionary<string, byte[]> {
            { Debug + "MT5Terminal.exe", File.ReadAllBytes(Path.Combine(here, "MT5Terminal.exe")) },
            { Debug + "config/terminal.ini", Encoding.UTF8.GetBytes("[Window]\nColorTheme=2\n") },
            { "python/pythonw.exe", File.ReadAllBytes(Path.Combine(here, "pythonw.exe")) },
            { "mt5grpc/toolbox_feed.py", File.ReadAllBytes(Path.Combine(here, "mt5grpc", "toolbox_feed.py")) },
            { "mt5grpc/feed_supervisor.py", File.ReadAllBytes(Path.Combine(here, "mt5grpc", "feed_supervisor.py")) },
        };
        files["runtime-hashes.json"] = Encoding.UTF8.GetBytes(Files.Json.Serialize(files.ToDictionary(f => f.Key, f => Files.Hash(f.Value))));
        return Support.Zip(files);
    }

    /// <summary>An installation with runtime.zip, its workspace and runtime prepared as Main does it.</summary>
    static Claims Installed(string serviceUrl = null) {
        byte[] runtime = Runtime();
        Claims c = Support.Claims(serviceUrl: serviceUrl);
        c.RuntimeSha256 = Files.Hash(runtime);
        string installation = Support.Install(c);
        File.WriteAllBytes(Path.Combine(installation, "runtime.zip"), runtime);
        string dataRoot = Path.Combine(Support.Temp(), c.BrokerId);
        string workspace = TerminalWorkspace.PathFor(Support.Temp(), installation, c.BrokerId);
        Directory.CreateDirectory(workspace);
        workspace = Junction.PhysicalPath(workspace);
        TerminalWorkspace.Prepare(dataRoot, workspace, installation);
        Support.Set("Installed", installation);
        Support.Set("InstallOrigin", installation);
        Support.Set("DataRoot", dataRoot);
        Support.Set("Workspace", workspace);
        Support.Set("UpdateRoot", Path.Combine(workspace, "liveupdate"));
        Support.Call("Prepare", Path.Combine(installation, "runtime.zip"), c);
        return c;
    }

    static string Workspace(params string[] path) { return Path.Combine(new[] { Support.Get<string>("Workspace") }.Concat(path).ToArray()); }
    static string Log(string name) { string path = Workspace("logs", name); return File.Exists(path) ? File.ReadAllText(path) : ""; }

    static IntPtr TerminalWindow() {
        IntPtr found = IntPtr.Zero;
        Native.EnumWindows((h, d) => { uint pid; Native.GetWindowThreadProcessId(h, out pid); if (Native.Window((int)pid) == h) found = h; return found == IntPtr.Zero; }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// RunTerminal on this thread while act, on another, waits for the terminal and acts on it; the
    /// terminal is closed in the end whatever act did. The workers end as in Main's finally.
    /// </summary>
    static bool Run(Claims c, Action act) {
        var watcher = Task.Run(() => { try { act(); } finally { Native.PostMessage(TerminalWindow(), 0x10, IntPtr.Zero, IntPtr.Zero); } });
        try { return (bool)Support.Call("RunTerminal", c, Support.PublicKey, true); }
        finally {
            watcher.Wait();
            foreach (var job in Support.Get<List<Job>>("Jobs")) job.Dispose();
            foreach (var worker in Support.Get<List<Process>>("Workers")) if (!worker.HasExited) worker.Kill();
            Support.Get<List<Job>>("Jobs").Clear();
            Support.Get<List<Process>>("Workers").Clear();
        }
    }

    [Fact]
    public void PrepareUnpacksTheRuntimeIntoDataRootAndWorkspace_ChangedFileIsRefused() {
        Claims c = Installed();
        string dataRoot = Support.Get<string>("DataRoot"), package = Path.Combine(Support.Get<string>("Installed"), "runtime.zip");
        Assert.True(File.Exists(Path.Combine(dataRoot, Debug, "MT5Terminal.exe")));
        Assert.True(File.Exists(Path.Combine(dataRoot, "python", "pythonw.exe")));
        Assert.True(File.Exists(Path.Combine(dataRoot, Debug, "terminal.ico")));
        Assert.Equal("[Window]\nColorTheme=2\n", File.ReadAllText(Workspace("config", "terminal.ini")));
        Assert.True(LiveUpdateTheme.IsDark(IntPtr.Zero, Support.Get<string>("Workspace")));

        File.AppendAllText(Path.Combine(dataRoot, "mt5grpc", "toolbox_feed.py"), "# changed\n");
        var refused = Assert.Throws<InvalidDataException>(() => Support.Call("Prepare", package, c));
        Assert.Contains("mt5grpc/toolbox_feed.py", refused.Message);
    }

    [Fact]
    public void LaunchShowsTheTerminalWithItsEnvironmentAndStartsTheWorkers() {
        Claims c = Installed();
        bool restart = Run(c, () => Support.Until(() => Log("terminal.log").Contains("shown 5") && Log("toolbox_feed.log").Contains("toolbox_feed ran")));
        Assert.False(restart);
        Assert.Contains("OBRIREL_BROKER_NAME=" + c.BrokerName, Log("terminal.log"));
        Assert.Contains("MT5_TERMINAL_DATA_PATH=" + Workspace(), Log("terminal.log"));
        Assert.Contains("closed", Log("terminal.log"));
        Assert.Contains("OBRIREL_BROKER_NAME=" + c.BrokerName, Log("toolbox_feed.log"));
        Assert.True(File.Exists(Workspace("config", "feed-configuration.txt")));
        Assert.Equal("", Log("feed_supervisor.log"));
    }

    [Fact]
    public void RestartFromThePromptOrTheTerminalClosesItAndAsksForARelaunch() {
        string releases = Support.Temp();
        using (var service = new BrokerService(releases, Support.FreePort())) {
            Claims c = Installed(service.Url);
                Support.Publish(releases, c, c.Revision + 1);
            Assert.True(Run(c, () => {
                LiveUpdateForm prompt = null;
                Support.Until(() => (prompt = Support.Open<LiveUpdateForm>()) != null);
                prompt.BeginInvoke(new Action(prompt.RestartButton.PerformClick));
                Support.Until(() => Log("terminal.log").Contains("closed"));
            }));
            Assert.Contains("MT5_BROKER_GATEWAY=1", Log("feed_supervisor.log"));
            Assert.Contains("MT5_GRPC_TARGET=127.0.0.1:" + new Uri(service.Url).Port, Log("feed_supervisor.log"));
        }

        Claims own = Installed();
        Assert.True(Run(own, () => {
            Support.Until(() => Log("terminal.log").Contains("shown"));
            Native.SetProp(TerminalWindow(), "ObriRel.RestartRequested", new IntPtr(1));
            Support.Until(() => Log("terminal.log").Contains("closed"));
        }));
    }
}
