// Stand-in for tools\PresentMon-2.6.0-x64.exe (PresentMon 2.6.0, x64), the frame-capture tool that
// App2.PresentMonRunner starts with a process id, a session name and an output CSV path, and again
// to stop a session. The real tool is not shipped in this build: this one captures nothing, says so
// on stderr and exits with 1, so the runner reports a failed capture.
using System;

static class PresentMon
{
    static int Main(string[] args)
    {
        Console.Error.WriteLine("PresentMon stand-in: no frame capture in this build.");
        return 1;
    }
}
