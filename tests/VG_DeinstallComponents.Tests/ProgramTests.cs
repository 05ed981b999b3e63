/*
 * xUnit tests that run the deinstaller's entry point by reflection, then check which files,
 * registry keys and log lines it leaves behind. Each test first writes the registry values and
 * files it needs, then calls Run, then checks the results. The static constructor sends every
 * registry call to a store under the temp path, and it must run before the first registry access.
 * Each test instance gets a fresh folder that also serves as the desktop. Dispose removes the
 * Velvodex key tree, the store, that folder and any default trace folder that did not exist when
 * the test began.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace VG_DeinstallComponents.Tests
{
    /// <summary>
    /// Runs the program through its entry point, on a registry store, desktop and trace folder of the tests' own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Tests write installationpath and Update here; deleting this tree also removes TRACING,
        /// which lies beneath it.
        /// </summary>
        const string VISUALGROUPS = @"SOFTWARE\Velvodex\VisualGroups";
        const string TRACING = @"Software\Velvodex\VisualGroups\Installer\CurrentVersion\Tracing";
        const string SHORTCUT = "VelvodexPLUSVisualGroups.url";
        /// <summary>
        /// Dispose deletes this path as a directory, if it exists.
        /// </summary>
        static readonly string registrystore = Path.Combine(Path.GetTempPath(), "VG_DeinstallComponents.Tests.registry");
        // Under Mono this is /usr/share, where the default trace folders are made.
        static readonly string commonapplicationdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// A Guid in "N" format gives 32 hex digits without hyphens, so each test instance has its
        /// own folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "VG_DeinstallComponents.Tests." + Guid.NewGuid().ToString("N"));
        // The default trace folders that are not there yet: a test that makes them removes them.
        readonly string[] newtracefolders = new[] { "MilaBex", "Velvodex" }
            .Select(name => Path.Combine(commonapplicationdata, name)).Where(path => !Directory.Exists(path)).ToArray();
        /// <summary>
        /// Six digits that log names must carry after the module prefix, as in "inst-" + today +
        /// "-000001.log".
        /// </summary>
        readonly string today = DateTime.Now.ToString("yyMMdd");

        static ProgramTests()
        {
            // Mono reads this at the first registry access, so the machine's own store is never written.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registrystore);
        }

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            // The desktop shortcut is looked for here. The variable is process-wide, so each new
            // instance points it at its own folder.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", folder);
        }

        public void Dispose()
        {
            // With false, a missing key is no error, so tests that never wrote the tree still
            // clean up.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Velvodex", false);
            if (Directory.Exists(registrystore))
            {
                Directory.Delete(registrystore, true);
            }
            Directory.Delete(folder, true);
            // Only folders absent at construction are removed, so folders that were already there
            // are kept.
            foreach (string tracefolder in newtracefolders.Where(Directory.Exists))
            {
                Directory.Delete(tracefolder, true);
            }
        }

        static void Run()
        {
            // Main is static, so the target is null; the empty array stands in for no command-line
            // arguments.
            Assembly.Load("VG_DeinstallComponents").EntryPoint.Invoke(null, new object[] { new string[0] });
        }

        static string Backslashed(string path)
        {
            // Registry values carry Windows-style paths; for example, /tmp/x/inst becomes
            // \tmp\x\inst.
            return path.Replace('/', '\\');
        }

        /// <summary>
        /// Points the Tracing key at logs\inst.log in the test's folder, and returns the folder of the logs.
        /// </summary>
        string Trace()
        {
            using (RegistryKey tracing = Registry.LocalMachine.CreateSubKey(TRACING))
            {
                // The log names found later start with the "inst" stem of this file name, followed
                // by a dash.
                tracing.SetValue("logfile", Backslashed(Path.Combine(folder, "logs", "inst.log")));
                tracing.SetValue("installer", "0");
            }
            return Path.Combine(folder, "logs");
        }

        static string[] Logs(string logfolder, string prefix)
        {
            // With prefix "inst", this matches inst-*.log in that folder only, not in its
            // subfolders.
            return Directory.GetFiles(logfolder, prefix + "-*.log");
        }

        [Fact]
        public void Deletes_the_installer_from_the_installationpath()
        {
            // The log line checked below uses this backslashed form, not the native path of the
            // file.
            string installationpath = Backslashed(Path.Combine(folder, "inst"));
            string installer = Path.Combine(folder, "inst", "VelvodexPLUSVisualGroupsinstaller.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            File.WriteAllText(installer, string.Empty);
            string logfolder = Trace();
            using (RegistryKey visualgroups = Registry.LocalMachine.CreateSubKey(VISUALGROUPS))
            {
                visualgroups.SetValue("installationpath", installationpath);
            }

            Run();

            Assert.False(File.Exists(installer));
            Assert.Contains(string.Format("Trying to delete {0}\\VelvodexPLUSVisualGroupsinstaller.exe", installationpath),
                File.ReadAllText(Logs(logfolder, "inst").Single()));
        }

        [Fact]
        public void Deletes_the_desktop_shortcut()
        {
            string shortcut = Path.Combine(folder, SHORTCUT);
            File.WriteAllText(shortcut, string.Empty);
            Trace();

            Run();

            Assert.False(File.Exists(shortcut));
        }

        [Fact]
        public void Deletes_the_registry_tree_unless_the_Update_value_says_otherwise()
        {
            // Opening and closing the subkey is enough to make the VisualGroups tree exist.
            Registry.LocalMachine.CreateSubKey(VISUALGROUPS + @"\Installer").Close();
            Run();
            Assert.Null(Registry.LocalMachine.OpenSubKey(VISUALGROUPS));

            Registry.LocalMachine.CreateSubKey(VISUALGROUPS + @"\Installer").Close();
            using (RegistryKey visualgroups = Registry.LocalMachine.CreateSubKey(VISUALGROUPS))
            {
                // With Update set to UPDATE, the tree must survive the second run.
                visualgroups.SetValue("Update", "UPDATE");
            }
            Run();
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(VISUALGROUPS + @"\Installer"));
        }

        [Fact]
        public void Traces_to_todays_module_file_in_the_Tracing_folder_until_it_is_too_big()
        {
            string logfolder = Trace();

            // The folder is made, and a new file named by the module and the time is written.
            Run();
            string first = Logs(logfolder, "inst").Single();
            Assert.Matches(@"^inst-" + today + @"-\d{6}\.log$", Path.GetFileName(first));
            Assert.Contains("Trying to delete 32 bits registry.", File.ReadAllText(first));
            // Removing the file lets Single find the next run's file on its own.
            File.Delete(first);

            // Today's file under 20000000 bytes is written to again.
            string todays = Path.Combine(logfolder, "inst-" + today + "-000001.log");
            File.WriteAllText(todays, "earlier run" + Environment.NewLine);
            // The first run deleted the VisualGroups tree and TRACING with it, so the key is
            // written again before each run.
            Trace();
            Run();
            Assert.Equal(new[] { todays }, Logs(logfolder, "inst"));
            Assert.Contains("Trying to delete 32 bits registry.", File.ReadAllText(todays));

            // One of 20000000 bytes or more is left alone for a new file.
            using (FileStream big = File.OpenWrite(todays))
            {
                // Exactly the limit: a file of this size counts as too big to append to.
                big.SetLength(20000000);
            }
            Trace();
            Run();
            // A new file sits beside the full one, and the full one is left unchanged in size.
            Assert.Equal(2, Logs(logfolder, "inst").Length);
            Assert.Equal(20000000, new FileInfo(todays).Length);
        }

        [Fact]
        public void Traces_to_the_MilaBex_folder_when_it_exists_and_the_logfile_is_unusable()
        {
            string milabex = Path.Combine(commonapplicationdata, "MilaBex", "Traces");
            Directory.CreateDirectory(milabex);
            using (RegistryKey tracing = Registry.LocalMachine.CreateSubKey(TRACING))
            {
                // Only logfile is set, to a name with no "logs" folder; the log goes to
                // MilaBex\Traces under the visualgroups_installer prefix instead.
                tracing.SetValue("logfile", Backslashed(Path.Combine(folder, "inst.txt")));
            }

            Run();

            Assert.Contains("Trying to delete 32 bits registry.", File.ReadAllText(Logs(milabex, "visualgroups_installer").Single()));
            // GetFiles looks at the top level only, so this checks that nothing was written beside
            // the test folder's subfolders.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void Logs_a_missing_key_to_the_Velvodex_folder_and_goes_on()
        {
            string shortcut = Path.Combine(folder, SHORTCUT);
            File.WriteAllText(shortcut, string.Empty);

            // No Tracing key and no installationpath are set, so the missing value is logged to
            // Velvodex\Traces and the shortcut is still deleted.
            Run();

            string log = Logs(Path.Combine(commonapplicationdata, "Velvodex", "Traces"), "visualgroups_installer").Single();
            Assert.Matches(@"visualgroups_installer-" + today + @"-\d{6}\.log$", log);
            Assert.Contains("Error in getting registryvalue installationpath pos 3 ", File.ReadAllText(log));
            Assert.False(File.Exists(shortcut));
        }
    }
}
