// Stand-in for the runtime's pythonw.exe. Mono runs it from the runtime folder, and it turns its own
// process into the machine's python3 with the same arguments, so that ending it ends the script.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

static class Pythonw {
    [DllImport("libc", SetLastError = true)] static extern int execvp(string file, string[] argv);

    static int Main(string[] args) {
        var argv = new List<string> { "python3" };
        argv.AddRange(args);
        argv.Add(null);
        execvp("python3", argv.ToArray());
        Console.Error.WriteLine("pythonw: python3 could not be started (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
