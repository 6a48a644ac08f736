// Stand-in for Windows' Rundll32.exe running printui.dll,PrintUIEntry, for Mono: it acts on the
// spool folder of the System.Printing stand-in for the two commands that LegacyCleaning sends.
// /n "NAME" /dl deletes queue NAME; /m "NAME" /dd deletes driver NAME, the file of that name in
// %windir%\System32\spool\drivers, and refuses while a queue still uses it. It reads the queue
// files itself: started through a path with backslashes, Mono does not find assemblies beside it.
using System;
using System.IO;
using System.Linq;

static class Rundll32
{
    static int Main(string[] args)
    {
        var spool = Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32", "spool");
        if (args.Length >= 4 && args[0] == "printui.dll,PrintUIEntry")
        {
            var name = args[2];
            if (args[1] == "/n" && args[3] == "/dl")
                return Delete(Path.Combine(spool, "queues", name));
            if (args[1] == "/m" && args[3] == "/dd")
            {
                var queues = Path.Combine(spool, "queues");
                if (Directory.Exists(queues) && Directory.GetFiles(queues).Any(queue => File.ReadAllText(queue).Trim() == name))
                {
                    Console.Error.WriteLine("Rundll32: driver {0} is still used by a queue", name);
                    return 1;
                }
                return Delete(Path.Combine(spool, "drivers", name));
            }
        }
        Console.Error.WriteLine("Rundll32: not understood: {0}", String.Join(" ", args));
        return 1;
    }

    static int Delete(string file)
    {
        if (!File.Exists(file))
        {
            Console.Error.WriteLine("Rundll32: {0} does not exist", file);
            return 1;
        }
        File.Delete(file);
        return 0;
    }
}
