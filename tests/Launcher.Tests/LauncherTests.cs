/*
 * Tests the launcher's private update decision and its key check by loading the launcher assembly
 * and calling its static methods through reflection. Decide sets the launch counter in the
 * launcher's Settings and collects Trace output while CheckForUpdates runs. Meanwhile a background
 * thread answers No to any open form, and Decide then returns what was logged.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace Launcher.Tests
{
    public class LauncherTests
    {
        static readonly Assembly Launcher = Assembly.Load("DesktopSoftTokenLauncher");
        static readonly Type Program = Launcher.GetType("DesktopSoftTokenLauncher.LauncherProgram");
        /// <summary>
        /// This is the same Settings object the launcher reads, so the counter set and checked here
        /// is the one CheckForUpdates uses.
        /// </summary>
        static readonly SettingsBase Settings = (SettingsBase)Launcher.GetType("DesktopSoftTokenLauncher.Properties.Settings").GetProperty("Default").GetValue(null);

        static object Call(string name, params object[] args)
        {
            try
            {
                return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                // Unwraps the reflection wrapper so that the method's own exception reaches the
                // test.
                throw e.InnerException;
            }
        }

        // CheckForUpdates goes on to the update server only when it decides to check; with no
        // server here the check ends in "No new version available" and nothing is shown.
        static string Decide(bool? setting, int count)
        {
            Settings["Count"] = count;
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            bool done = false;
            // Should an update server answer here, its offer is declined.
            new System.Threading.Thread(() =>
            {
                // Polls every 100 ms until the call returns; an InvalidOperationException, such as
                // one from the form list changing while it is enumerated, just ends that pass.
                while (!done)
                {
                    try
                    {
                        foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
                            f.BeginInvoke((Action)(() => f.DialogResult = System.Windows.Forms.DialogResult.No));
                    }
                    catch (InvalidOperationException) { }
                    System.Threading.Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
            try
            {
                Call("CheckForUpdates", PlatformID.Unix, setting);
            }
            finally
            {
                // Done in finally so that the thread stops and the listener is removed even when
                // CheckForUpdates throws.
                done = true;
                Trace.Listeners.Remove(listener);
            }
            listener.Flush();
            return log.ToString();
        }

        [Fact]
        public void UpdateDecisionFollowsSettingThenLaunchCounter()
        {
            // Worked run: false logs nothing, and true proceeds at count 0. With no setting,
            // counts 0 and 19 skip while 20 proceeds, and the checked calls raise the counter by
            // one (0 to 1, 20 to 21).
            Assert.Equal("", Decide(false, 20));
            Assert.Contains("Proceeding with update", Decide(true, 0));
            Assert.Contains("Skipping update", Decide(null, 0));
            Assert.Equal(1, Settings["Count"]);
            Assert.Contains("Skipping update", Decide(null, 19));
            Assert.Contains("Proceeding with update", Decide(null, 20));
            Assert.Equal(21, Settings["Count"]);
        }

        [Fact]
        public void CheckAppKeyTrustsOnlyTheLaunchersOwnKey()
        {
            string launcher = Launcher.Location;
            object[] args = { launcher, null };
            Assert.True((bool)Program.GetMethod("CheckAppKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args));
            // Invoke writes the out argument back into args, so the launcher's own file leaves a
            // non-null value there.
            Assert.NotNull(args[1]);

            // The test assembly is unsigned: refused.
            args = new object[] { typeof(LauncherTests).Assembly.Location, null };
            Assert.False((bool)Program.GetMethod("CheckAppKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args));
        }
    }
}
