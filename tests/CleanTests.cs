/*
 * Tests the cleaner end to end: each test builds files, registry keys or spool files under one
 * temporary tree, writes a cleaning list wrapped in SystemCleanerXml, hands its path to
 * EPrintLegacyCleaning.Clean and then asserts what is left. The static constructor points windir
 * and MONO_REGISTRY_PATH into that tree and copies Rundll32.exe there before any test calls the
 * cleaner. File tests work in a folder of their own under _root, while the spool folders and
 * registry hives are shared by all tests. Make, Exists and Spooled resolve their paths against
 * _root or Spool.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ePrintLegacyCleaning.Tests
{
    /// <summary>
    /// Each test writes a cleaning list into a temporary folder and cleans through it. windir and
    /// HKLM (MONO_REGISTRY_PATH) point at a temporary folder before the cleaner is first used; Mono
    /// reads HOME, and so HKCU, only at start, so the test command sets it. The tests share the
    /// cleaner's static state and stay in one class, which runs them one at a time.
    /// </summary>
    public class CleanTests
    {
        /// <summary>
        /// Static, so it is chosen once and every test of the run builds under the same random
        /// folder.
        /// </summary>
        static readonly string Temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Mirrors windir\System32\spool under Temp/windows, the layout that the Rundll32 program
        /// and LocalPrintServer read.
        /// </summary>
        static readonly string Spool = Path.Combine(Temp, "windows", "System32", "spool");

        static CleanTests()
        {
            // system32 is the parent of Spool, and its own parent becomes windir, so
            // %windir%\System32\spool resolves to Spool.
            var system32 = Path.GetDirectoryName(Spool);
            Directory.CreateDirectory(Path.Combine(Spool, "queues"));
            Directory.CreateDirectory(Path.Combine(Spool, "drivers"));
            // The copy lands in System32 under the new windir, so a %windir%\System32\Rundll32.exe
            // path reaches it.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rundll32.exe"), Path.Combine(system32, "Rundll32.exe"));
            Environment.SetEnvironmentVariable("windir", Path.GetDirectoryName(system32));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Temp, "registry"));
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh random folder and
        /// cannot see another's files.
        /// </summary>
        readonly string _root = Directory.CreateDirectory(Path.Combine(Temp, Path.GetRandomFileName())).FullName;

        void Clean(string elements)
        {
            var list = Path.Combine(_root, "list.xml");
            File.WriteAllText(list, "<SystemCleanerXml>" + elements + "</SystemCleanerXml>");
            EPrintLegacyCleaning.Clean(list);
        }

        /// <summary>
        /// The path is relative to _root, and missing parent folders are created, so "App/file.txt"
        /// yields _root/App/file.txt.
        /// </summary>
        string Make(string path, string text = "")
        {
            path = Path.Combine(_root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Checks both kinds, so it can also confirm that a whole folder is gone.
        /// </summary>
        bool Exists(string path)
        {
            path = Path.Combine(_root, path);
            return File.Exists(path) || Directory.Exists(path);
        }

        static bool Exists(RegistryKey hive, string key)
        {
            // OpenSubKey gives null for an absent key; the found key is disposed right after the
            // check.
            using (var found = hive.OpenSubKey(key))
                return found != null;
        }

        /// <summary>
        /// A queue file holds its driver's name, which GetPrintQueues reads back trimmed and
        /// Rundll32 compares before deleting a driver; driver files are left empty.
        /// </summary>
        static string Spooled(string folder, string name, string driver = "")
        {
            var path = Path.Combine(Spool, folder, name);
            File.WriteAllText(path, driver);
            return path;
        }

        [Fact]
        public void CleanSkipsAListItCannotReadAndReadsOneItCannotWrite()
        {
            // A null path, a missing file and unclosed XML must each return without throwing, or
            // the test fails here.
            EPrintLegacyCleaning.Clean(null);
            EPrintLegacyCleaning.Clean(Path.Combine(_root, "missing.xml"));
            EPrintLegacyCleaning.Clean(Make("broken.xml", "<SystemCleanerXml>"));
            Make("App/file.txt");
            // Opening the list with FileShare.Read blocks writers only, and App being gone shows
            // the list was still read and acted on.
            var list = Make("held.xml", $@"<SystemCleanerXml><DeleteFolder Root=""{_root}"" SubPath=""App"" /></SystemCleanerXml>");
            // Another reader that shares the file for reading only refuses writers, as a read-only
            // file does for any user but root.
            using (new FileStream(list, FileMode.Open, FileAccess.Read, FileShare.Read))
                EPrintLegacyCleaning.Clean(list);
            Assert.False(Exists("App"));
        }

        [Fact]
        public void DeleteFolderDeletesTheFolderAndItsParentWhenLeftEmpty()
        {
            Make("Alone/App/Sub/file.txt");
            Make("Shared/App/file.txt");
            Make("Shared/keep.txt");
            // Alone/App leaves Alone empty, so Alone goes too; keep.txt keeps Shared; the Missing
            // entry must not throw.
            Clean($@"<DeleteFolder Root=""{_root}"" SubPath=""Alone\App"" />
                <DeleteFolder Root=""{_root}"" SubPath=""Shared\App"" />
                <DeleteFolder Root=""{_root}"" SubPath=""Missing\App"" />");
            Assert.False(Exists("Alone"));
            Assert.False(Exists("Shared/App"));
            Assert.True(Exists("Shared/keep.txt"));
        }

        [Fact]
        public void DeleteFilesDeletesMatchingFilesInRootOnly()
        {
            Make("Logs/a.log");
            Make("Logs/b.txt");
            Make("Logs/Sub/c.log");
            // The missing root comes first, and a.log being deleted shows the next entry still
            // ran; Sub/c.log shows subfolders are not searched.
            Clean($@"<DeleteFiles Root=""{_root}/Missing"" Match=""*.log"" />
                <DeleteFiles Root=""{_root}/Logs"" Match=""*.log"" />");
            Assert.False(Exists("Logs/a.log"));
            Assert.True(Exists("Logs/b.txt"));
            Assert.True(Exists("Logs/Sub/c.log"));
        }

        [Fact]
        public void UninstallModuleRunsTheUninstallerQuietlyAndWaits()
        {
            var arguments = Path.Combine(_root, "arguments");
            // The script sleeps a second before it writes its arguments, so the file is there
            // afterwards only if Clean waited for the process.
            var script = Make("Vendor/uninstall", "#!/bin/sh\nsleep 1\necho \"$@\" > '" + arguments + "'\n");
            // The script needs the execute bit to be started directly.
            Process.Start("chmod", "+x " + script).WaitForExit();
            Clean($@"<UninstallModule Root=""{_root}"" SubPath=""Vendor\uninstall"" />");
            Assert.Equal("/uninstall /quiet", File.ReadAllText(arguments).Trim());
        }

        [Fact]
        public void RemoveArpRemovesTheEntryFromBothUninstallKeys()
        {
            const string wow = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
            const string native = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            // {Other} checks that only the named entry is removed.
            foreach (var key in new[] { wow + "{Old}", native + "{Old}", native + "{Other}" })
                Registry.LocalMachine.CreateSubKey(key).Close();
            Clean("<RemoveARP>{Old}</RemoveARP>");
            Assert.False(Exists(Registry.LocalMachine, wow + "{Old}"));
            Assert.False(Exists(Registry.LocalMachine, native + "{Old}"));
            Assert.True(Exists(Registry.LocalMachine, native + "{Other}"));
        }

        [Fact]
        public void DeleteRegistryKeyDeletesTreesUnderHklmAndHkcuOnly()
        {
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OldVendor\App").Close();
            Registry.CurrentUser.CreateSubKey(@"Software\OldVendor\App").Close();
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Kept").Close();
            Clean(@"<DeleteRegistryKey Root=""HKLM"" Key=""SOFTWARE\OldVendor"" />
                <DeleteRegistryKey Root=""HKCU"" Key=""Software\OldVendor"" />
                <DeleteRegistryKey Root=""hklm"" Key=""SOFTWARE\Kept"" />");
            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\OldVendor"));
            Assert.False(Exists(Registry.CurrentUser, @"Software\OldVendor"));
            Assert.True(Exists(Registry.LocalMachine, @"SOFTWARE\Kept"));
        }

        [Fact]
        public void DeleteRegistryKeyWithoutRootThrowsFromTheValidator()
        {
            // An empty Root attribute gives ArgumentException, and an absent one (null) gives
            // ArgumentNullException, as Validator.ThrowIfNullOrEmpty throws them.
            Assert.Throws<ArgumentException>(() => Clean(@"<DeleteRegistryKey Root="""" Key=""SOFTWARE\X"" />"));
            Assert.Throws<ArgumentNullException>(() => Clean(@"<DeleteRegistryKey Key=""SOFTWARE\X"" />"));
        }

        [Fact]
        public void PreCleaningEventRunsThePrintUiCommand()
        {
            var queue = Spooled("queues", "Office", "Pre Driver");
            // Rundll32 looks only at its first four arguments, so the trailing /q is ignored and
            // the Office queue file is deleted.
            Clean(@"<PreCleaningEvent>printui.dll,PrintUIEntry /n ""Office"" /dl /q</PreCleaningEvent>");
            Assert.False(File.Exists(queue));
        }

        [Fact]
        public void RemoveQueuesDeletesTheQueuesOfTheExactDriverName()
        {
            var first = Spooled("queues", "Queue A", "Queue Driver");
            var second = Spooled("queues", "Queue B", "Queue Driver");
            // This driver name differs only in case, and it must survive: the match is exact.
            var other = Spooled("queues", "Queue C", "queue driver");
            Clean(@"<RemoveQueues PrintDriverName=""Queue Driver"" />");
            Assert.False(File.Exists(first));
            Assert.False(File.Exists(second));
            Assert.True(File.Exists(other));

            // With no spooler, listing the queues throws, and the later steps still run.
            var windir = Environment.GetEnvironmentVariable("windir");
            // _root has no System32\spool\queues, so Directory.GetFiles in GetPrintQueues throws;
            // the finally block restores windir for the other tests.
            Environment.SetEnvironmentVariable("windir", _root);
            Make("App/file.txt");
            try
            {
                Clean($@"<RemoveQueues PrintDriverName=""Queue Driver"" /><DeleteFolder Root=""{_root}"" SubPath=""App"" />");
            }
            finally
            {
                Environment.SetEnvironmentVariable("windir", windir);
            }
            // App being gone proves the DeleteFolder step after the failed RemoveQueues still ran.
            Assert.False(Exists("App"));
        }

        [Fact]
        public void RemovePrintDriverDeletesTheDriverAndItsQueues()
        {
            var queue = Spooled("queues", "Old Queue", "Old Driver");
            var driver = Spooled("drivers", "Old Driver");
            var otherQueue = Spooled("queues", "Other Queue", "Other Driver");
            var otherDriver = Spooled("drivers", "Other Driver");
            // Rundll32 refuses to delete a driver while a queue names it, so the driver file can
            // go only if the Old Queue was removed first.
            Clean("<RemovePrintDriver>Old Driver</RemovePrintDriver>");
            Assert.False(File.Exists(queue));
            Assert.False(File.Exists(driver));
            Assert.True(File.Exists(otherQueue));
            Assert.True(File.Exists(otherDriver));
        }
    }
}
