/*
 * Reads a cleanup list from an XML file and removes the listed leftovers of an older install from
 * the machine. The list covers print queues, quiet uninstallers, folders, files, uninstall
 * entries, registry keys, print drivers and rundll32 commands. SystemCleanerXml.Create
 * deserializes the list into a static field, and Clean then walks each collection in turn.
 * DesktopFile and DesktopRegistry wrap single file and registry deletions behind small interfaces.
 * Print queues and drivers are removed by running printui.dll through Rundll32, and every failure
 * is swallowed so cleaning carries on.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Printing;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using IXVEVO.Models.Core;

namespace ePrintLegacyCleaning
{
    public class DesktopFile : IFile
    {
        string _file;

        public DesktopFile(string filePath)
        {
            Validator.ThrowIfNullOrEmpty(filePath, "filePath");
            _file = filePath;
        }

        /// <summary>
        /// Deletes only when the file exists; any exception, such as a locked file or denied
        /// access, is ignored.
        /// </summary>
        public void Delete()
        {
            try
            {
                if (this.Exists())
                {
                    File.Delete(_file);
                }
            }
            catch (Exception)
            {
            }
        }

        public bool Exists()
        {
            return File.Exists(_file);
        }
    }

    /// <summary>
    /// Deletes a whole registry key tree under a root given by name; only "HKLM" and "HKCU" are
    /// acted on, and any other root does nothing.
    /// </summary>
    public class DesktopRegistry : IRegistry
    {
        string _root;
        string _key;

        const string HKLM = "HKLM";
        const string HKCU = "HKCU";

        public DesktopRegistry(string root, string key)
        {
            Validator.ThrowIfNullOrEmpty(root, "root");
            Validator.ThrowIfNullOrEmpty(key, "key");
            _root = root;
            _key = key;
        }

        public void Delete()
        {
            try
            {
                if (!String.IsNullOrEmpty(_root) && !String.IsNullOrEmpty(_key))
                {
                    switch (_root)
                    {
                        case HKLM:
                            // Passing false means a missing key is not an error, so deleting an
                            // entry that was never there is a quiet no-op.
                            Registry.LocalMachine.DeleteSubKeyTree(_key, false);
                            break;
                        case HKCU:
                            Registry.CurrentUser.DeleteSubKeyTree(_key, false);
                            break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }


    }

    public static class EPrintLegacyCleaning
    {
        const string RundllExpandablePath = @"%windir%\System32\Rundll32.exe";
        /// <summary>
        /// Rundll32 path with %windir% expanded once in the static constructor, and used for every
        /// printui command and pre-cleaning event.
        /// </summary>
        static readonly string RunDllPath;

        const string ArgsUninstallQuiet = @"/uninstall /quiet";
        const string X64Win32arpBase = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string arpBase = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string NameReplacer = @"[NAME_REPLACEABLE]";
        const string PrintUiEntry = @"printui.dll,PrintUIEntry";
        const string DeleteQueueNameReplacableCmd = @"printui.dll,PrintUIEntry /n ""[NAME_REPLACEABLE]"" /dl /q";
        const string DeleteDriverNameReplacableCmd = @"printui.dll,PrintUIEntry /m ""[NAME_REPLACEABLE]"" /dd /q";

        const string HKLM = "HKLM";
        const string HKCU = "HKCU";

        /// <summary>
        /// Shared by all the PerformAll methods, which read it without a null check; Clean sets it
        /// and returns early when it is null.
        /// </summary>
        static SystemCleanerXml _systemCleanerXml;

        static EPrintLegacyCleaning()
        {
            RunDllPath = SafeExpandEnvironmentVariables(RundllExpandablePath);
        }

        /// <summary>
        /// Steps run in a fixed order: pre-cleaning commands, queues, quiet uninstallers, folders,
        /// files, uninstall entries, registry keys, and print drivers last. Each step swallows its
        /// own errors, so one failure never stops the later ones. A list that is missing or can't be
        /// read cleans nothing.
        /// </summary>
        public static void Clean(string file)
        {
            _systemCleanerXml = SystemCleanerXml.Create(file);
            if (_systemCleanerXml == null)
                return;

            PerformAllPreCleaningEvent();

            PerformAllRemoveQueue();

            PerformAllUninstallModule();

            PerformAllDeleteFolder();
            
            PerformAllDeleteFiles();

            PerformAllRemoveARP();

            PerformAllDeleteRegistryKey();

            PerformAllRemovePrintDriver();
        }

        /// <summary>
        /// Only files directly in root that match the wildcard are deleted, not files in
        /// subfolders; a missing root throws inside the try and deletes nothing.
        /// </summary>
        static void DeleteFilesMatching(string root, string match)
        {
            try
            {
                foreach (var file in Directory.GetFiles(root, match))
                {
                    new DesktopFile(file).Delete();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes every local queue whose driver name equals driverName exactly, using a
        /// case-sensitive comparison. Each queue is deleted by name through printui, and afterwards
        /// every enumerated queue object is disposed.
        /// </summary>
        static void RemoveQueues(string driverName)
        {
            var printQueueEnumerationFlags = new[] { EnumeratedPrintQueueTypes.Local };
            try
            {
                using (var currentServer = new LocalPrintServer())
                using (var queues = currentServer.GetPrintQueues(printQueueEnumerationFlags))
                {
                    var driverQueues =
                        queues.Where(printer => printer.QueueDriver.Name == driverName);
                    foreach (var queue in driverQueues)
                    {
                        RemoveQueue(queue.Name);
                    }
                    foreach (var queue in queues)
                    {
                        queue.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        static void PerformAllRemoveQueue()
        {
            foreach (var item in _systemCleanerXml.RemoveQueues)
            {
                RemoveQueues(item.PrintDriverName);
            }
        }

        /// <summary>
        /// Each entry names an executable by root and sub path. For example, a Root of
        /// "%ProgramFiles%" and a SubPath of "App\setup.exe" run "&lt;expanded Program
        /// Files&gt;\App\setup.exe" with "/uninstall /quiet", waiting for each one to exit.
        /// </summary>
        static void PerformAllUninstallModule()
        {
            foreach(var item in _systemCleanerXml.UninstallModule)
            {
                var root = SafeExpandEnvironmentVariables(item.Root);
                LaunchCommandLineApp(root + @"\" + item.SubPath, ArgsUninstallQuiet);
            }
        }

        static void PerformAllDeleteFolder()
        {
            foreach(var item in _systemCleanerXml.DeleteFolder)
            {
                var root = SafeExpandEnvironmentVariables(item.Root);
                // Passing true also removes the parent folder when this deletion leaves it empty.
                SafeDeleteDirectory(root + @"\" + item.SubPath, true);
            }
        }

        static void PerformAllDeleteFiles()
        {
            foreach(var item in _systemCleanerXml.DeleteFiles)
            {
                var root = SafeExpandEnvironmentVariables(item.Root);
                DeleteFilesMatching(root, item.Match);
            }
        }

        /// <summary>
        /// Each item is the name of an uninstall entry, and it is removed from both the Wow6432Node
        /// path and the native path under HKLM.
        /// </summary>
        static void PerformAllRemoveARP()
        {
            foreach(var item in _systemCleanerXml.RemoveARP)
            {
                new DesktopRegistry(HKLM, X64Win32arpBase + item).Delete();
                new DesktopRegistry(HKLM, arpBase + item).Delete();
            }
        }

        static void PerformAllDeleteRegistryKey()
        {
            foreach (var item in _systemCleanerXml.DeleteRegistryKey)
            {
                new DesktopRegistry(item.Root, item.Key).Delete();
            }
        }

        static void PerformAllRemovePrintDriver()
        {
            foreach (var item in _systemCleanerXml.RemovePrintDriver)
            {
                UninstallDriver(item);
            }
        }

        /// <summary>
        /// Each item is the argument string passed as-is to Rundll32, and each one runs to
        /// completion before the next starts.
        /// </summary>
        static void PerformAllPreCleaningEvent()
        {
            foreach (var item in _systemCleanerXml.PreCleaningEvent)
                LaunchCommandLineApp(RunDllPath, item);
        }

        /// <summary>
        /// Queues using the driver are removed first, so that no local queue still refers to the
        /// driver when printui is asked to delete it.
        /// </summary>
        static void UninstallDriver(string driverName)
        {
            var deleteDriver = SafeReplace(DeleteDriverNameReplacableCmd,  NameReplacer, StripQuotes(driverName));

            RemoveQueues(driverName);

            LaunchCommandLineApp(RunDllPath, deleteDriver);
        }

        static void SafeDeleteRegistryKey(RegistryKey registryKey, string key)
        {
        }

        static void RemoveQueue(string name)
        {
            // Quotes are stripped so the name can sit inside the command's own quotes. For
            // example, My "Office" Printer becomes printui.dll,PrintUIEntry /n "My Office Printer"
            // /dl /q.
            var deleteQueue = SafeReplace(DeleteQueueNameReplacableCmd, NameReplacer, StripQuotes(name));
            LaunchCommandLineApp(RunDllPath, deleteQueue);
        }

        static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", String.Empty);
        }

        /// <summary>
        /// Returns an empty string instead of throwing, for example when original is null or
        /// existing is null or empty.
        /// </summary>
        static string SafeReplace(string original, string existing, string insert)
        {
            var replaced = String.Empty;
            try
            {
                replaced = original.Replace(existing, insert);
            }
            catch (Exception)
            {
            }
            return replaced;
        }

        /// <summary>
        /// Returns an empty string when expansion throws, for example when path is null; variables
        /// that are not defined are left unexpanded.
        /// </summary>
        static string SafeExpandEnvironmentVariables(string path)
        {
            var expanded = String.Empty;
            try
            {
                expanded = Environment.ExpandEnvironmentVariables(path);
            }
            catch (Exception)
            {
             }
            return expanded;
        }

        /// <summary>
        /// The parent is taken before the recursive delete. It is removed only when it then holds
        /// no files and no subfolders, and its delete is not recursive. For example, deleting
        /// C:\A\B also removes C:\A when B was its only content. When directory has no parent, the
        /// resulting exception is ignored.
        /// </summary>
        static void SafeDeleteDirectory(string directory, bool deleteParentIfEmpty)
        {
            try
            {
                var parentDirectory = Directory.GetParent(directory);

                Directory.Delete(directory, true);

                if (deleteParentIfEmpty && parentDirectory.GetFiles().Length == 0 &&
                    parentDirectory.GetDirectories().Length == 0)
                    parentDirectory.Delete();
            }
            catch (Exception) { }
        }

        static void LaunchCommandLineApp(string app, string args)
        {
            // Shell execution is used, and the call blocks until the process exits, which keeps
            // the cleaning steps strictly in sequence.
            var startInfo = new ProcessStartInfo()
            {
                CreateNoWindow = false,
                UseShellExecute = true,
                FileName = app,
                Arguments = args,
            };

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    // Process.Start can return null when shell execution hands the request to an
                    // existing process, so there is nothing to wait on.
                    if (process != null)
                        process.WaitForExit();
                }

            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// XmlSerializer maps this type to a root element named SystemCleanerXml. Each XmlElement
    /// collection is read from repeated child elements of that name placed directly under the root,
    /// not from a wrapping list element. The string collections take each element's text content.
    /// </summary>
    public class SystemCleanerXml
    {
        [XmlElement("RemoveQueues")]
        public Collection<RemoveQueues> RemoveQueues;
        [XmlElement("UninstallModule")]
        public Collection<UninstallModule> UninstallModule;
        [XmlElement("DeleteFolder")]
        public Collection<DeleteFolder> DeleteFolder;
        [XmlElement("RemoveARP")]
        public Collection<string> RemoveARP;
        [XmlElement("DeleteRegistryKey")]
        public Collection<DeleteRegistryKey> DeleteRegistryKey;
        [XmlElement("DeleteFiles")]
        public Collection<DeleteFiles> DeleteFiles;
        [XmlElement("RemovePrintDriver")]
        public Collection<string> RemovePrintDriver;
        [XmlElement("PreCleaningEvent")]
        public Collection<string> PreCleaningEvent;

        /// <summary>
        /// Returns null when the path is empty, the file does not exist or deserialization throws,
        /// which makes Clean do nothing.
        /// </summary>
        internal static SystemCleanerXml Create(string file)
        {
            SystemCleanerXml systemCleanerXml = null;
            if (!String.IsNullOrEmpty(file) && (new DesktopFile(file).Exists()))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SystemCleanerXml));
                    using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                    using (XmlReader reader = XmlReader.Create(fileStream))
                    {
                        systemCleanerXml = (SystemCleanerXml)serializer.Deserialize(reader);
                    }
                }
                catch (Exception)
                {
                }
            }
            return systemCleanerXml;
        }
    }

    /// <summary>
    /// Attribute naming the exact print driver whose local queues are removed.
    /// </summary>
    public class RemoveQueues
    {
        [XmlAttribute]
        public string PrintDriverName { get; set; }
    }

    /// <summary>
    /// Root may hold environment variables and is expanded before SubPath is appended with a
    /// backslash.
    /// </summary>
    public class UninstallModule
    {
        [XmlAttribute]
        public string Root { get; set; }
        [XmlAttribute]
        public string SubPath { get; set; }        
    }

    /// <summary>
    /// The folder at Root plus SubPath is deleted recursively, along with its parent if that is
    /// left empty.
    /// </summary>
    public class DeleteFolder
    {
        [XmlAttribute]
        public string Root { get; set; }
        [XmlAttribute]
        public string SubPath { get; set; }
    }

    /// <summary>
    /// Root must be "HKLM" or "HKCU" for the key tree to be deleted.
    /// </summary>
    public class DeleteRegistryKey
    {
        [XmlAttribute]
        public string Root { get; set; }
        [XmlAttribute]
        public string Key { get; set; }
    }

    /// <summary>
    /// Match is a wildcard pattern applied only to the top level of the expanded Root.
    /// </summary>
    public class DeleteFiles
    {
        [XmlAttribute]
        public string Root { get; set; }
        [XmlAttribute]
        public string Match { get; set; }
    }

    public interface IFile
    {
        void Delete();
        bool Exists();
    }

    public interface IRegistry
    {
        void Delete();
    }
}
