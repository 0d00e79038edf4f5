// Stand-in for the broker's LiveUpdate and status service, for tests and tries on this machine.
// It listens on 127.0.0.1 and serves, from the folder it is given, the newest release: the
// subfolder with the highest revision number, holding manifest.json (signed by the issuer) and
// package.zip. It appends each terminal status report to terminal-status.log in that folder. A
// request without the installation's licence is refused.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public sealed class BrokerService : IDisposable {
    readonly HttpListener listener = new HttpListener();
    readonly string folder;
    public readonly string Url;

    public BrokerService(string folder, int port) {
        this.folder = Path.GetFullPath(folder);
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve() {
        while (true) {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            try { Answer(context.Request, context.Response); } catch (Exception) { context.Response.StatusCode = 500; }
            context.Response.Close();
        }
    }

    void Answer(HttpListenerRequest request, HttpListenerResponse response) {
        string path = request.Url.AbsolutePath;
        Match package = Regex.Match(path, "^/v1/releases/([0-9]+)/package$");
        if (string.IsNullOrEmpty(request.Headers["X-Broker-License"])) response.StatusCode = 401;
        else if (request.HttpMethod == "POST" && path == "/v1/terminal-status") {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                File.AppendAllText(Path.Combine(folder, "terminal-status.log"), reader.ReadToEnd() + "\n");
            response.StatusCode = 204;
        }
        else if (request.HttpMethod == "GET" && path == "/v1/releases/latest") Send(response, Latest(), "manifest.json");
        else if (request.HttpMethod == "GET" && package.Success) Send(response, package.Groups[1].Value, "package.zip");
        else response.StatusCode = 404;
    }

    string Latest() {
        long revision;
        return Directory.GetDirectories(folder).Select(Path.GetFileName).Where(name => long.TryParse(name, out revision))
            .OrderByDescending(name => long.Parse(name)).FirstOrDefault();
    }

    void Send(HttpListenerResponse response, string release, string file) {
        string path = release == null ? null : Path.Combine(folder, release, file);
        if (path == null || !File.Exists(path)) { response.StatusCode = 404; return; }
        byte[] body = File.ReadAllBytes(path);
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    public void Dispose() { listener.Close(); }

    static void Main(string[] args) {
        if (args.Length < 1) { Console.Error.WriteLine("usage: BrokerService.exe RELEASES-FOLDER [PORT]"); Environment.Exit(2); }
        using (var service = new BrokerService(args[0], args.Length > 1 ? int.Parse(args[1]) : 8787)) {
            Console.WriteLine("Broker service stand-in on " + service.Url + " serving " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
