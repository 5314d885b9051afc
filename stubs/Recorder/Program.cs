// Stand-in for the accounting program (hi.exe) and the database updaters (Updates\DataUpdate.rar,
// Updates\HiDb_220256.rar) that the launcher starts: appends the arguments it was started with,
// one line a start, to a log file beside itself named after itself (hi.exe.log, DataUpdate.rar.log).
using System;
using System.IO;
using System.Reflection;

namespace Recorder
{
    static class Program
    {
        static void Main(string[] args)
        {
            File.AppendAllText(Assembly.GetEntryAssembly().Location + ".log", string.Join(" ", args) + Environment.NewLine);
        }
    }
}
