// Stand-in for the Windows print spooler's API (System.Printing), which Mono lacks: only the members
// that LegacyCleaning calls. The local queues are the files in %windir%\System32\spool\queues, each
// named after its queue and holding the name of its driver; the Rundll32 stand-in deletes them.
// Without that folder there is no spooler, and listing the queues throws, as it does on Windows.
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

    public class PrintQueue : IDisposable
    {
        public string Name { get; internal set; }
        public PrintDriver QueueDriver { get; internal set; }

        public void Dispose()
        {
        }
    }

    public class PrintQueueCollection : List<PrintQueue>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class LocalPrintServer : IDisposable
    {
        /// <summary>
        /// Lists the queues as they stand now; every queue in the folder is local.
        /// </summary>
        public PrintQueueCollection GetPrintQueues(EnumeratedPrintQueueTypes[] enumerationFlag)
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32", "spool", "queues");
            var queues = new PrintQueueCollection();
            queues.AddRange(Directory.GetFiles(folder).Select(file => new PrintQueue
            {
                Name = Path.GetFileName(file),
                QueueDriver = new PrintDriver { Name = File.ReadAllText(file).Trim() },
            }));
            return queues;
        }

        public void Dispose()
        {
        }
    }
}
