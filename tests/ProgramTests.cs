/*
 * Tests run the updater end to end. Each test points the per-user App Path registry value at a
 * directory, writes an XML list of system entries and shell scripts into a temp folder, and
 * invokes the program's entry point with switches. It then checks the captured console text and
 * the mark files the scripts leave behind. The constructor saves the existing App Path, and
 * Dispose puts it back or deletes it and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace CMSystemUpdate.Tests
{
    /// <summary>
    /// Runs the program's own Main on update lists and App Paths set up by each test; install and
    /// update programs are scripts that leave a mark file when they run.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the App Path value; the asserted "Checking
        /// File" paths show the program resolves listed files against that value.
        /// </summary>
        private const string CardManagerKey = @"Software\Exponential\Card Manager\2.0";

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own folder, and
        /// mark files from one test cannot satisfy another's Ran check.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cmsu-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Null when no App Path value existed before the test; Dispose uses this to choose between
        /// deleting and restoring.
        /// </summary>
        private readonly object savedAppPath;
        /// <summary>
        /// Folder of the program assembly; without /F the program looks there for
        /// CMSystemUpdate.xml.
        /// </summary>
        private readonly string exeDir = Path.GetDirectoryName(typeof(runUpgrades).Assembly.Location);

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            // CreateSubKey opens the key or creates it, so the read works even on a machine where
            // the key was never made.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CardManagerKey))
            {
                savedAppPath = key.GetValue("App Path");
            }
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CardManagerKey))
            {
                // Passing false keeps DeleteValue from throwing when the value is already gone.
                if (savedAppPath == null) key.DeleteValue("App Path", false);
                else key.SetValue("App Path", savedAppPath);
            }
            Directory.Delete(dir, true);
        }

        private static void SetAppPath(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CardManagerKey))
            {
                key.SetValue("App Path", path);
            }
        }

        /// <summary>
        /// Calls Main directly and returns everything it wrote to Console.Out.
        /// </summary>
        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main takes a single string[] parameter, so args is wrapped in an object[] of
                // length one rather than spread as separate arguments.
                typeof(runUpgrades).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally keeps the console usable by later tests even when Main
                // throws.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // An executable script that leaves <name>.ran in the test folder.
        private string Script(string name)
        {
            string path = Path.Combine(dir, name + ".sh");
            // The script needs /bin/sh and chmod, so these tests depend on a Unix-like host.
            File.WriteAllText(path, "#!/bin/sh\ntouch \"" + Path.Combine(dir, name + ".ran") + "\"\n");
            // Waiting for chmod makes sure the script is executable before the program tries to
            // start it.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        private bool Ran(string name)
        {
            return File.Exists(Path.Combine(dir, name + ".ran"));
        }

        /// <summary>
        /// Always writes list.xml, so each call replaces the previous list; the entries sit inside
        /// one systems root.
        /// </summary>
        private string List(params string[] systems)
        {
            string path = Path.Combine(dir, "list.xml");
            File.WriteAllText(path, "<systems>" + string.Join("", systems) + "</systems>");
            return path;
        }

        /// <summary>
        /// version is inserted as raw XML, so a test can pass either an attribute form or inner
        /// text. An empty install or update gives an empty element.
        /// </summary>
        private static string Entry(string file, string location, string version, string install, string update)
        {
            return "<system><file name=\"" + file + "\" location=\"" + location + "\"/>" + version +
                   "<install>" + install + "</install><update>" + update + "</update></system>";
        }

        [Theory]
        [InlineData("/?")]
        [InlineData("/Help")]
        public void HelpPrintsTheBannerAndReadsNoList(string help)
        {
            string output = Run(help);

            Assert.Contains("Card Manager System Upgrade", output);
            Assert.DoesNotContain("Update file", output);
            Assert.DoesNotContain("Complete", output);
        }

        [Fact]
        public void WithoutFTheListBesideTheExeIsReadAndItsAbsenceReported()
        {
            string output = Run();

            Assert.Contains("Update file " + Path.Combine(exeDir, "CMSystemUpdate.xml"), output);
            Assert.Contains("Aborting update file does not exist", output);
            Assert.Contains("Complete", output);
        }

        [Fact]
        public void MissingFileRunsItsInstallProgram()
        {
            // Absent.dll does not exist in the temp folder, so the install branch is taken.
            SetAppPath(dir);

            string output = Run("/F:" + List(Entry("Absent.dll", "L", "<version value=\"1.0\"/>", Script("install"), Script("update"))));

            Assert.Contains("Checking File " + Path.Combine(dir, "Absent.dll"), output);
            Assert.Contains("Installing", output);
            Assert.True(Ran("install"));
            Assert.False(Ran("update"));
        }

        [Fact]
        public void OlderFileRunsItsUpdateProgram()
        {
            SetAppPath(exeDir);

            string output = Run("/F:" + List(Entry("CMSystemUpdate.exe", "L", "<version value=\"1.0.0.1\"/>", Script("install"), Script("update"))));

            Assert.Contains("File Version 1.0.0.0", output);
            Assert.Contains("Upgrading", output);
            Assert.True(Ran("update"));
            Assert.False(Ran("install"));
        }

        [Fact]
        public void LocationCSLooksUnderAppPathSystem()
        {
            Directory.CreateDirectory(Path.Combine(dir, "System"));
            // A copy of the program assembly gives Core.exe a real file version, older than the
            // required 2.0.
            File.Copy(typeof(runUpgrades).Assembly.Location, Path.Combine(dir, "System", "Core.exe"));
            SetAppPath(dir);

            string output = Run("/F:" + List(Entry("Core.exe", "CS", "<version value=\"2.0\"/>", Script("install"), Script("update"))));

            Assert.Contains("Checking File " + Path.Combine(dir, "System", "Core.exe"), output);
            Assert.True(Ran("update"));
            Assert.False(Ran("install"));
        }

        [Fact]
        public void TestModeReportsButRunsNoProgram()
        {
            SetAppPath(exeDir);

            // Both entries would run a program without /T, so their missing mark files show that
            // test mode suppresses execution.
            string output = Run("/T", "/F:" + List(
                Entry("Absent.dll", "L", "<version value=\"1.0\"/>", Script("install"), ""),
                Entry("CMSystemUpdate.exe", "L", "<version value=\"2.0\"/>", "", Script("update"))));

            Assert.Contains("Installing", output);
            Assert.Contains("Upgrading", output);
            Assert.False(Ran("install"));
            Assert.False(Ran("update"));
        }

        [Fact]
        public void ProgramsThatDoNotExistAreReported()
        {
            SetAppPath(exeDir);
            string install = Path.Combine(dir, "no-install.sh");
            string update = Path.Combine(dir, "no-update.sh");

            string output = Run("/F:" + List(
                Entry("Absent.dll", "L", "<version value=\"1.0\"/>", install, ""),
                Entry("CMSystemUpdate.exe", "L", "<version value=\"2.0\"/>", "", update)));

            // The expected text must match the program's output exactly, including its
            // capitalisation, because Assert.Contains compares ordinally.
            Assert.Contains("INstall required but file not found " + install, output);
            Assert.Contains("Upgrade required but file not found " + update, output);
            Assert.DoesNotContain("Installing", output);
            Assert.DoesNotContain("Upgrading", output);
        }

        [Fact]
        public void MalformedListPrintsItsParseErrorAndProcessesNothing()
        {
            SetAppPath(exeDir);
            string list = List(Entry("Absent.dll", "L", "<version value=\"1.0\"/>", Script("install"), ""));
            // A second systems element after the root makes the document malformed.
            File.AppendAllText(list, "<systems>");
            // Loading the same file here yields the exact parse message the program is expected to
            // print.
            string error = Assert.Throws<XmlException>(() => new XmlDocument().Load(list)).Message;

            string output = Run("/F:" + list);

            Assert.Contains(error, output);
            Assert.DoesNotContain("Checking File", output);
            Assert.False(Ran("install"));
            Assert.Contains("Complete", output);
        }

        // The test assembly's file version is 2.2.2.2.
        [Theory]
        [InlineData("2.2.2.2", false)]
        [InlineData("2.2.2.3", true)]
        [InlineData("2.2.1.9", false)]
        [InlineData("2.2.3", true)]
        [InlineData("2.1.9.9", false)]
        [InlineData("2.3", true)]
        [InlineData("1.9.9.9", false)]
        [InlineData("3", true)]
        public void UpdateRunsOnlyWhenTheRequiredVersionIsNewer(string required, bool updated)
        {
            SetAppPath(Path.GetDirectoryName(GetType().Assembly.Location));

            Run("/F:" + List(Entry("CMSystemUpdate.Tests.dll", "L", "<version value=\"" + required + "\"/>", "", Script("update"))));

            Assert.Equal(updated, Ran("update"));
        }

        [Fact]
        public void VersionInnerTextTakesPrecedenceOverTheValueAttribute()
        {
            SetAppPath(exeDir);

            // Were 9.0 used, the update would run; it does not, which shows the inner text 1.0 was
            // read instead.
            Run("/F:" + List(Entry("CMSystemUpdate.exe", "L", "<version value=\"9.0\">1.0</version>", "", Script("update"))));

            Assert.False(Ran("update"));
        }
    }
}
