/*
 * Decides whether to look for a newer token application, may run an elevated updater, and then
 * starts the application on Windows, macOS or Linux. Main reads the checkForUpdates app setting
 * into a three-state flag and works out the platform. It then calls CheckForUpdates and Launch in
 * that order, so any update finishes before the application starts. CheckForUpdates downloads a
 * one-line version file and compares it with the installed executable's file version. It counts
 * that installed version only if CheckAppKey finds the executable's public key equal to the
 * launcher's own. With no usable setting, a saved per-user counter lets the check run only on
 * every twentieth launch.
 */
using System.Reflection;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System;

namespace DesktopSoftTokenLauncher
{
    static class LauncherProgram
    {
        /// <summary>
        /// Used as the caption of every message box the launcher shows.
        /// </summary>
        const string title = "GalteMex Desktop Token Launcher";

        public const string VersionFileName = "newestVersion.txt";
        public const string VersionFileDownloadLocation = "http://updates.example/DesktopSoftToken/v5.1/newestVersion.txt";
        public const string TokenApplicationFileName = "WindowsSoftToken.exe";
        public const string UpdaterFileName = "DesktopSoftTokenUpdater.exe";
        /// <summary>
        /// On macOS and Linux the application, updater and script live at these fixed absolute
        /// paths rather than next to the launcher.
        /// </summary>
        public const string OSXApplicationDirectory = "/Library/Application Support/GalteMex";
        public const string OSXElevateLauncher = "elevate_launch_updater.sh";
        const string OSXMonoRuntime = "/Library/Frameworks/Mono.framework/Versions/Current/bin/mono";
        public const string UnixApplicationDirectory = "/usr/local/bin/GalteMex";
        /// <summary>
        /// In counter mode a check runs when the stored count, read before it is incremented, is a
        /// positive multiple of this value: 20, 40, 60 and so on.
        /// </summary>
        const int updateCheckInterval = 20;        

        /// <summary>
        /// IsRunningOnMac passes a raw buffer here and reads only the first field, sysname, as a
        /// string.
        /// </summary>
        [DllImport("libc")]
        static extern int uname(IntPtr buf);

        /// <summary>
        /// Called only when not running on Mono, to check a file's strong-name signature on top of
        /// the key comparison.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool StrongNameSignatureVerificationEx(string wszFilePath, [MarshalAs(UnmanagedType.U1)] bool fForceVerification, [MarshalAs(UnmanagedType.U1)] ref bool pfWasVerified);

        [STAThread]
        static void Main()
        {
            // The empty line separates one launch from the next in the trace output.
            Trace.WriteLine(string.Empty);
            Trace.WriteLine(string.Format("Launcher: Started {0} {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString()));

            string checkForUpdatesEntry;
            try
            {
                checkForUpdatesEntry = ConfigurationManager.AppSettings["checkForUpdates"];
            }
            catch (Exception exc)
            {
                checkForUpdatesEntry = null;
                Trace.WriteLine("Launcher: Could not get AppSettings, error: " + (exc.Message ?? "no description"));
            }
            bool? bCheck = null;
            
            if (checkForUpdatesEntry != null)
            {
                // Trimming and upper-casing accepts values such as " yes ". Any value other than
                // 1, YES, 0 or NO leaves bCheck null, which means counter mode.
                checkForUpdatesEntry = checkForUpdatesEntry.Trim().ToUpper();
                switch(checkForUpdatesEntry)
                {
                    case "1":
                    case "YES":
                        bCheck = true;
                        break;
                    case "0":
                    case "NO":
                        bCheck = false;
                        break;                    
                }
            }

            // Determine platform
            PlatformID platform = Environment.OSVersion.Platform;
            
            // The Mono.Runtime type exists only under Mono, so without it the platform is forced
            // to Win32NT. Under Mono, macOS may report itself as Unix, which is why uname is also
            // asked.
            if (Type.GetType("Mono.Runtime") == null)
            {
                // .NET platform                
                platform = PlatformID.Win32NT;
            }
            else if (Environment.OSVersion.Platform == PlatformID.MacOSX || IsRunningOnMac())
            {
                // Mono / Mac platform
                platform = PlatformID.MacOSX;
            }
            else if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono / Linux platform
                platform = PlatformID.Unix;
            }
            else
            {
                Trace.WriteLine("Launcher: Unrecognized platform");
                Environment.Exit(1);
            }

            // ToString on a null bool? gives an empty string, so a missing setting is logged as
            // "<null>".
            Trace.WriteLine("Launcher: CheckForUpdates setting = " + (string.IsNullOrWhiteSpace(bCheck.ToString()) ? "<null>" : bCheck.ToString()));
            CheckForUpdates(platform, bCheck);

            Trace.WriteLine("Launcher: Attempting to start the application");
            Launch(platform);
        }

        static void Launch(PlatformID platform)
        {
            if (platform == PlatformID.Win32NT)
            {
                // On Windows the application is expected in the same directory as the launcher.
                string launcherPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string filePath = Path.Combine(launcherPath, TokenApplicationFileName);

                if (!File.Exists(filePath))
                {
                    Trace.WriteLine("Launcher: The application not found, path: " + (filePath ?? "<null>"));
                    MessageBox.Show("Cannot find GalteMex Desktop Token application.", title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                Version ver;
                // The application starts only if the key check passes; the version it returns is
                // not used here.
                if (CheckAppKey(filePath, out ver))
                {
                    Trace.WriteLine("Launcher: Starting the application " + (filePath));
                    try
                    {
                        Process.Start(filePath);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Launcher: Could not start the application, error: " + (e.Message ?? "no description"));
                    }
                }
                else
                {
                    string message = "Invalid or damaged file.";
                    Trace.WriteLine("Launcher: " + message);
                    MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

            }
            else if (platform == PlatformID.MacOSX)
            {
                // The macOS path contains a space, so it is wrapped in single quotes inside the
                // argument string passed to the Mono runtime.
                string filePath = string.Format("'{0}'", Path.Combine(OSXApplicationDirectory, TokenApplicationFileName));
                Process.Start(OSXMonoRuntime, filePath);
            }
            else
            {
                string filePath = string.Format("'{0}'", Path.Combine(UnixApplicationDirectory, TokenApplicationFileName));
                // Linux runs "mono" found through the search path, not a fixed runtime location.
                Process.Start("mono", filePath);
            }
        }

         static bool IsRunningOnMac()
        {
            IntPtr buf = IntPtr.Zero;
            try
            {
                // The buffer is sized generously for the utsname structure; sysname is its first
                // field.
                buf = Marshal.AllocHGlobal(8192);
                // This is a hacktastic way of getting sysname from uname ()
                if (uname(buf) == 0)
                {
                    string os = Marshal.PtrToStringAnsi(buf);
                    // The name must be exactly "Darwin". Any other name, a nonzero result, or an
                    // exception (for example if libc cannot be loaded) gives false.
                    if (os == "Darwin")
                        return true;
                }
            }
            catch
            {
            }
            finally
            {
                // The buffer is freed in finally, so it is released on every path, including the
                // early return.
                if (buf != IntPtr.Zero)
                    Marshal.FreeHGlobal(buf);
            }
            return false;
        }

        static bool RemoteFileExists(string url)
        {
            try
            {
                // A HEAD request with a 2.5 second timeout and no proxy. Any non-200 status or any
                // exception returns false, which leaves the newest version unknown.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = 2500;
                request.Method = "HEAD";
                request.Proxy = null;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Launcher: Failed to check versioning file existence, error: " + (e.Message ?? "no description"));
                return false;
            }
        }

        static void CheckForUpdates(PlatformID platform, bool? bCheck)
        {
            // An explicit "no" returns before the counter is touched, so the counter only advances
            // in counter mode.
            if (bCheck == false)
            {
                return;
            }
                        
            string filePath;
            string launcherPath;
            if (platform == PlatformID.Win32NT)
            {
                launcherPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // launcherPath is assigned only on Windows and only used to build filePath.
                filePath = Path.Combine(launcherPath, TokenApplicationFileName);                
            }
            else if (platform == PlatformID.MacOSX)
            {
                filePath = Path.Combine(OSXApplicationDirectory, TokenApplicationFileName);
            }
            else
            {
                filePath = Path.Combine(UnixApplicationDirectory, TokenApplicationFileName);
            }

            bool bExists = File.Exists(filePath);
            Trace.WriteLine("Launcher: Application " + (bExists ? "found" : "not found"));

            if (!bCheck.HasValue)
            {// No configuration value available, proceed with counter
                // The count is read before it is incremented. A stored 19 gives no check and saves
                // 20; the next launch reads 20, and 20 > 0 with 20 % 20 == 0, so it checks. A
                // first launch reads 0 and never checks.
                int counterValue = GetSettingsCount();
                IncrementSettingsCount();

                bCheck = counterValue > 0 && counterValue % updateCheckInterval == 0;
            }

            if (bCheck == false)
            {
                Trace.WriteLine("Launcher: Skipping update");
                return;
            }

            Trace.WriteLine("Launcher: Proceeding with update");

            string tempPath = Path.GetTempPath();
            string versionFile = Path.Combine(tempPath, VersionFileName);
            Version newestVer = null;

            // Check if the remote file exists
            if (RemoteFileExists(VersionFileDownloadLocation))
            {
                Trace.WriteLine("Launcher: Remote file exists");
                
                // Remote file exists, download it
                using (var wc = new WebClient())
                {
                    // File.Delete does not throw when the file is absent, so this only clears a
                    // leftover copy before the download.
                    System.IO.File.Delete(versionFile); // leave no trace

                    try
                    {
                        wc.DownloadFile(VersionFileDownloadLocation, versionFile);
                        using (var reader = new StreamReader(versionFile))
                        {
                            // Only the first line is parsed. A null or malformed line throws, the
                            // catch below sets newestVer to null, and no update is offered.
                            newestVer = new Version(reader.ReadLine());
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Launcher: Failed to download versioning information, error: " + (e.Message ?? "no description"));
                        newestVer = null;
                    }
                    finally
                    {
                        // Runs whether or not the download and parse succeed, so the temporary
                        // copy is always removed when possible.
                        System.IO.File.Delete(versionFile); // tidy up
                    }
                }
            }

            Version appVer = null;
            if(bExists)
            {
                // Application already exists
                // Check if the application key is valid
                
                bool keyMatch = CheckAppKey(filePath, out appVer);
                
                if (!keyMatch)
                {
                    Trace.WriteLine(string.Format("Launcher: Disregarding the version ({0}) of exisitng application due to its key being invalid", appVer != null ? appVer.ToString() : "<null>"));
                    appVer = null;                    
                }
            }

            bool bUpdate = newestVer != null && (appVer == null || appVer.CompareTo(newestVer) < 0);
            if (bUpdate)
            {
                // The wording depends on bExists, not appVer, so a present executable whose key
                // does not match still gets the newer-version prompt.
                string prompt = bExists ?
                    string.Format("A newer version ({0}) has been detected. Would you like to update?", newestVer.ToString())
                    : "GalteMex Desktop Token application was not found. Would you like to download?";
             
                DialogResult result = MessageBox.Show(prompt, title, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                if (result == DialogResult.Yes)
                {
                    // user has agreed to update

                    Trace.WriteLine("Launcher: Updating");
                    // Update waits for the updater to exit, so the Launch call in Main sees the
                    // updated files.
                    Update(platform);
                }
            }
            else
            {
                Trace.WriteLine("Launcher: No new version available");
            }
        }

        static void Update(PlatformID platform)
        {
            try
            {
                Process process;

                if (platform == PlatformID.Win32NT)
                {
                    string launcherPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string filePath = Path.Combine(launcherPath, UpdaterFileName);

                    ProcessStartInfo info = new ProcessStartInfo(filePath);
                    // The "runas" verb with UseShellExecute asks Windows for elevation. If the
                    // user declines, an exception is thrown and caught below.
                    info.Verb = "runas";
                    info.UseShellExecute = true;
                    process = Process.Start(info);
                }
                else if (platform == PlatformID.MacOSX)
                {
                    process = new Process();
                    string filePath = string.Format("'{0}'", Path.Combine(OSXApplicationDirectory, OSXElevateLauncher));
                    // On macOS elevation is left to the shell script in the application directory.
                    process.StartInfo = new ProcessStartInfo("/bin/sh", filePath);
                    process.Start();
                }
                else
                {
                    string filePath = string.Format("mono '{0}'", Path.Combine(UnixApplicationDirectory, UpdaterFileName));
                    // On Linux the updater runs through mono under sudo.
                    process = Process.Start("sudo", filePath);
                }

                process.WaitForExit();
            }
            catch (Exception e)
            {
                // Any failure is only logged, and Main still goes on to launch the application.
                Trace.WriteLine("Launcher: Failed to start Updater, error: " + (e.Message ?? "no description"));
            }
        }

        static bool CheckAppKey(string path, out Version ver)
        {
            ver = null;
            try
            {
                // The launcher's own public key is the reference. GetAssemblyName throws for a
                // file that is not a .NET assembly, which ends in false.
                byte[] thisKey = Assembly.GetExecutingAssembly().GetName().GetPublicKey();
                AssemblyName aName = AssemblyName.GetAssemblyName(path);
                byte[] appKey = aName.GetPublicKey();
                // The version is set before the key comparison so callers can log it even on a
                // mismatch. A missing file version throws and returns false.
                ver = new Version(FileVersionInfo.GetVersionInfo(path).FileVersion);
                bool match = thisKey != null && appKey != null && thisKey.SequenceEqual(appKey);
                // On .NET, equal keys alone are not enough: the signature is also verified with
                // forced verification. Under Mono, key equality decides on its own.
                if (match && Type.GetType("Mono.Runtime") == null)
                {
                    bool wasVerified = false;
                    match = StrongNameSignatureVerificationEx(path, true, ref wasVerified) && wasVerified;
                }
                Trace.WriteLine("Launcher: Key " + (match ? "match" : "mismatch"));
                return match;
            }
            catch (Exception e)
            {
                Trace.WriteLine("Launcher: Could not check the key, error: " + (e.Message ?? "no description"));
                return false;
            }
        }

        static int GetSettingsCount()
        {
            int count = 0;

            try
            {
                count = Properties.Settings.Default.Count;
            }
            catch (ConfigurationErrorsException exc)
            {
                Trace.WriteLine("Launcher: Could not get userSettings, error: " + (exc.Message ?? "no description"));
                // A corrupt user settings file is handled by deleting the file named in the inner
                // exception, reloading and reading again. That retry is outside the try block, so
                // a second failure reaches the caller.
                if (exc.InnerException != null && exc.InnerException is ConfigurationErrorsException)
                {
                    var configException = (ConfigurationErrorsException)exc.InnerException;
                    string fileName = configException.Filename;
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        File.Delete(fileName);
                        Properties.Settings.Default.Reload();

                        count = Properties.Settings.Default.Count;
                    }
                }
            }

            return count;
        }

        static void IncrementSettingsCount()
        {
            // The value is re-read through GetSettingsCount, so a corrupt file may already be
            // repaired before the write.
            int value = GetSettingsCount() + 1;

            try
            {
                Properties.Settings.Default.Count = value;
                Properties.Settings.Default.Save();
            }
            catch (ConfigurationErrorsException exc)
            {
                Trace.WriteLine("Launcher: Could not set userSettings, error: " + (exc.Message ?? "no description"));
                if (exc.InnerException != null && exc.InnerException is ConfigurationErrorsException)
                {
                    var configException = (ConfigurationErrorsException)exc.InnerException;
                    string fileName = configException.Filename;
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        // This is the same recovery as in GetSettingsCount, followed by one more
                        // attempt to store and save the incremented value.
                        File.Delete(fileName);
                        Properties.Settings.Default.Reload();

                        Properties.Settings.Default.Count = value;
                        Properties.Settings.Default.Save();
                    }
                }
            }
        }
    }
}
