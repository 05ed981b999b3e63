using System;
using System.IO;
using Microsoft.Win32;

namespace VG_DeinstallComponents
{
    /// <summary>
    /// Used to deinstall desktop files such as shortcuts and the Installer
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            int checkpoint = 100;
            string installationpath = get_registry_installationpath();
            string special_commonprograms;

            try
            {
                // When the registry read fails, installationpath is empty and the file name ends
                // up relative to the root of the current drive. File.Delete does not throw for a
                // file that is not there.
                installationpath = get_registry_installationpath();
                if (!installationpath.EndsWith("\\"))
                {
                    installationpath = installationpath + "\\";
                }
                installationpath = installationpath + "VelvodexPLUSVisualGroupsinstaller.exe";
                // The registry has not yet been deleted, so we can use the information there.
                log_to_file(string.Format("Trying to delete {0}", installationpath));
                File.Delete(installationpath);
            }
            catch (System.Exception exception)
            {
                log_to_file(string.Format("Error unlinking {2} pos {0} error {1}.", checkpoint, exception.Message, installationpath));
            }
            // the uninstaller for the shortcut differs if the installation is done for all or for a user.
            // In is not the same, because by the (un)installation we don't know for whom the Installer has been (un)installed.
            // (un)install the shortcuts in both folders
            special_commonprograms = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            try
            {
                // Each shortcut is handled in its own try so a failure on one does not skip the
                // others.
                string shortcutFile = special_commonprograms + "\\VelvodexWare\\VelvodexPLUSVisualGroups.url";
                log_to_file(shortcutFile);
                if (File.Exists(shortcutFile))
                {
                    File.Delete(shortcutFile);
                }
            }
            catch (System.Exception)
            {
            }

            try
            {
                string shortcutFile = special_commonprograms + "\\NetPhone\\VelvodexPLUSVisualGroups.url";
                log_to_file(shortcutFile);
                if (File.Exists(shortcutFile))
                {
                    File.Delete(shortcutFile);
                }
            }
            catch (System.Exception)
            {
            }
            try
            {
                string shortcutFile = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\VelvodexPLUSVisualGroups.url";
                log_to_file(shortcutFile);
                if (File.Exists(shortcutFile))
                {
                    File.Delete(shortcutFile);
                }
            }
            catch (System.Exception)
            {
            }

            // remove the 32 bit registry, just to be sure
            try
            {
                log_to_file("Trying to delete 32 bits registry.");
                // The checkpoint values only tell which step failed in the error message below.
                checkpoint = 1;
                // Opening the 32-bit view makes this reach the WOW6432Node part of the registry on
                // 64-bit Windows, whatever the bitness of this process.
                RegistryKey hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                // The Update value of the software's key is read before the tree is deleted. When
                // there is no such value the default "NOUPDATE" is used, so the tree is deleted
                // unless the value holds something else.
                RegistryKey visualgroups = hklm32.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups");
                string update = (string)visualgroups.GetValue("Update", "NOUPDATE");
                visualgroups.Close();
                if (update == "NOUPDATE")
                {
                    hklm32.DeleteSubKeyTree("SOFTWARE\\Velvodex\\VisualGroups");
                }
                checkpoint = 6;
                hklm32.Close();
                checkpoint = 7;
            }
            catch (System.Exception exception)
            {
                log_to_file(string.Format("Error in delete 32 bits registry pos {0} error {1}.", checkpoint, exception.Message));
            }
        }

        /// <summary>
        /// Write text message to logfile
        /// </summary>
        /// <param name="message">The text information to write to the logfile</param>
        static void log_to_file(string message)
        {
            string messagefile = string.Empty;
            long loglevel = 0;
            const long logmessagelevel = 0;

            // The log location is worked out again for every message. Reusing the time of today's
            // file keeps consecutive messages in the same file instead of one file per second.
            get_log_environment(ref messagefile, ref loglevel, logmessagelevel);
            try
            {
                // AppendText creates the file if it is absent. Any failure to write is swallowed
                // so logging never stops the uninstall.
                StreamWriter messageWriter = File.AppendText(messagefile);
                messageWriter.WriteLine("{0} {1}", DateTime.Now, message);
                messageWriter.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Used to get the logfile name and the loglevel from the registry.
        /// </summary>
        /// <param name="logfile">The information from the registry</param>
        /// <param name="loglevel">The current loglevel</param>
        /// <param name="messageloglevel">The loglevel based on what type of message we got</param>
        static void get_log_environment(ref string logfile, ref long loglevel, long messageloglevel)
        {
            logfile = string.Empty;
            const string VELVODEX_FOLDER = "Velvodex";
            const string MILABEX_FOLDER = "MilaBex";
            var folder = VELVODEX_FOLDER;
            int pos = 0;
            string modulename = string.Empty;
            DateTime systemtijd = DateTime.Now;
            try
            {
                RegistryKey hklm = Registry.LocalMachine;
                // If the Tracing key is missing, rk is null. Both reads then throw and are
                // swallowed, and rk.Close throws into the outer catch. logfile stays empty, so the
                // shared data folder fallback below is used.
                RegistryKey rk = hklm.OpenSubKey(@"Software\Velvodex\VisualGroups\Installer\CurrentVersion\Tracing", RegistryKeyPermissionCheck.ReadSubTree);
                try
                {
                    logfile = rk.GetValue("logfile", string.Empty).ToString();
                }
                catch (Exception)
                {
                }
                // make tha loglevel, therefore we can logging, or stop
                try
                {
                    // If the value is missing or not a number, loglevel keeps its earlier value of
                    // 0.
                    loglevel = Convert.ToInt32(rk.GetValue("installer", string.Empty).ToString());
                }
                catch (Exception)
                {
                }
                rk.Close();
                hklm.Close();
                // The message level here is always 0, so this only returns when the registry sets
                // a negative level.
                if (messageloglevel > loglevel)
                {
                    // it's not necessary to log this message, stop
                    return;
                }
                // Only names ending in ".log" are accepted. Anything else is cleared and falls
                // through to the default location.
                if (logfile.Length > 4 && logfile.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A file specified with a full path.
                    if (logfile.IndexOf("\\") >= 0)
                    {
                        string mapnaam = string.Empty;
                        // try to create the directory from the filename, in case it does not exists
                        try
                        {
                            pos = logfile.LastIndexOf("\\");
                            // The length cuts off the leading backslash and the trailing ".log".
                            // For "C:\T\inst.log" (length 13, pos 4) it takes 13 - 5 - 4 = 4
                            // characters, giving "inst".
                            modulename = logfile.Substring(pos + 1, logfile.Length - 5 - pos);
                            mapnaam = logfile.Substring(0, pos);
                            System.IO.Directory.CreateDirectory(mapnaam);
                        }
                        catch (Exception exception)
                        {
                            logfile = string.Format("Error creating map {0}, {1}", logfile.Substring(0, logfile.LastIndexOf("\\")), exception);
                        }
                        get_logfiletime(mapnaam, modulename, ref systemtijd);
                        // This rebuilds the name as "<module>-yyMMdd-HHmmss.log" in the configured
                        // folder mapnaam, also when logfile holds the error text above. The time is
                        // taken from today's existing file where there is one, so a run keeps
                        // writing to one file.
                        logfile = mapnaam + string.Format("\\{6}-{0:00}{1:00}{2:00}-{3:00}{4:00}{5:00}.log", systemtijd.Year % 100,
                            systemtijd.Month, systemtijd.Day, systemtijd.Hour, systemtijd.Minute, systemtijd.Second, modulename);
                    }
                }
                else
                {
                    logfile = string.Empty;
                }
            }
            catch (Exception)
            {
            }
            /* logfile if not set give a filename, using the AllUsers directory */
            try
            {
                // Fallback order: the MilaBex Traces folder is used if it already exists.
                // Otherwise the Velvodex Traces folder is used and created.
                if (logfile == string.Empty)
                {
                    bool milabex = false;
                    // We'll use the first folder of the two.
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + MILABEX_FOLDER + "\\Traces";
                    if (System.IO.Directory.Exists(folder))
                    {
                        milabex = true;
                    }
                    else
                    {
                        folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + VELVODEX_FOLDER + "\\Traces";
                    }
                    // try to create the directory, in case it does not exists / double check/
                    try
                    {
                        System.IO.Directory.CreateDirectory(folder);
                    }
                    catch (Exception exception)
                    {
                        logfile = string.Format("Error creating map {0}, {1}", folder, exception);
                    }
                    get_logfiletime(folder, "installer", ref systemtijd);
                    // The path is rebuilt from CommonApplicationData and the chosen folder name,
                    // so it matches the folder searched by get_logfiletime.
                    logfile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + string.Format("\\{6}\\Traces\\visualgroups_installer-{0:00}{1:00}{2:00}-{3:00}{4:00}{5:00}.log", systemtijd.Year % 100,
                        systemtijd.Month, systemtijd.Day, systemtijd.Hour, systemtijd.Minute, systemtijd.Second, (milabex ? MILABEX_FOLDER : VELVODEX_FOLDER));
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Used to get the time of today's logfile of the module, or the current time if there is none.
        /// </summary>
        /// <param name="map">The folder to get the logfiles from</param>
        /// <param name="modulename">The modulename to look up the logfile</param>
        /// <param name="filetim">The reference for the DateTime</param>
        static void get_logfiletime(string map, string modulename, ref DateTime filetim)
        {
            DateTime systemtijd = DateTime.Now;
            // The current time stays in place when no file of today qualifies or the folder can't
            // be listed.
            filetim = systemtijd;
            int uur, minuut, seconde;
            //  configit-110414-115004.log
            string filename = modulename + string.Format("-{0:00}{1:00}{2:00}-", systemtijd.Year % 100, systemtijd.Month, systemtijd.Day);
            try
            {
                // When several of today's files match, the one enumerated last sets the time.
                foreach (string file in Directory.EnumerateFiles(map))
                    if (file.IndexOf(filename, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        if (file.EndsWith(".log", StringComparison.InvariantCultureIgnoreCase))
                        {
                            try
                            {
                                FileInfo fileinfo = new FileInfo(file);
                                // Files of 20000000 bytes or more are ignored, so a new file with
                                // the current time is started once today's file gets that big.
                                if (fileinfo.Length < 20000000)
                                {
                                    // The last ten characters of a matching name are "HHmmss.log",
                                    // so hour, minute and second sit at offsets -10, -8 and -6. A
                                    // name that doesn't parse is skipped by the inner catch.
                                    uur = Convert.ToInt32(file.Substring(file.Length - 10, 2));
                                    minuut = Convert.ToInt32(file.Substring(file.Length - 8, 2));
                                    seconde = Convert.ToInt32(file.Substring(file.Length - 6, 2));
                                    filetim = new DateTime(systemtijd.Year, systemtijd.Month, systemtijd.Day, uur, minuut, seconde);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
            }
            catch (Exception)
            {
                filetim = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Used to get the installationpath from the registry
        /// <returns>It returns a string containing the path</returns>
        /// </summary>
        static string get_registry_installationpath()
        {
            // As in Main, checkpoint records how far the read got for the error log.
            long checkpoint = 0;
            string installationpath = string.Empty;
            try
            {
                checkpoint = 1;
                RegistryKey hklm = Registry.LocalMachine;
                checkpoint = 2;
                // A missing key makes rk null. The following call then throws, is logged, and an
                // empty path is returned.
                RegistryKey rk = hklm.OpenSubKey(@"SOFTWARE\Velvodex\VisualGroups", RegistryKeyPermissionCheck.ReadSubTree);
                checkpoint = 3;
                object value = rk.GetValue("installationpath", string.Empty);
                checkpoint = 4;
                installationpath = value.ToString();
                checkpoint = 5;
                rk.Close();
                checkpoint = 6;
                hklm.Close();
                checkpoint = 7;
            }
            catch (System.Exception exception)
            {
                log_to_file(string.Format("Error in getting registryvalue installationpath pos {0} error {1}", checkpoint, exception.Message));
            }
            return installationpath;
        }
    }
}
