// Stand-in for the Windows print spooler's API (System.Printing), which Mono lacks: only the members
// that LegacyCleaning calls. The local queues are the files in %windir%\System32\spool\queues, each
// named after its queue and holding the name of its driver; the Rundll32 stand-in deletes them.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Printing
{
    public enum EnumeratedPrintQueueTypes
    {
        Local
    }

    public class PrintDriver
    {
        public string Name { get; internal set; }
    }

    public class PrintQueue
    {
        public string Name { get; internal set; }
        public PrintDriver QueueDriver { get; internal set; }
    }

    public class LocalPrintServer : IDisposable
    {
        /// <summary>
        /// Lists the queues as they stand now; every queue in the folder is local.
        /// </summary>
        public IEnumerable<PrintQueue> GetPrintQueues(EnumeratedPrintQueueTypes[] enumerationFlag)
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32", "spool", "queues");
            if (!Directory.Exists(folder))
                return new PrintQueue[0];
            return Directory.GetFiles(folder).Select(file => new PrintQueue
            {
                Name = Path.GetFileName(file),
                QueueDriver = new PrintDriver { Name = File.ReadAllText(file).Trim() },
            }).ToList();
        }

        public void Dispose()
        {
        }
    }
}
