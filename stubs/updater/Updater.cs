// Stand-in for the updater DesktopSoftTokenUpdater.exe (not part of this source), which the
// launcher runs through sudo: it fetches the newest WindowsSoftToken.exe from the update folder
// into the folder it runs from (/usr/local/bin/GalteMex).
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace DesktopSoftTokenUpdater
{
    static class Updater
    {
        const string UpdateLocation = "http://updates.example/DesktopSoftToken/v5.1/";
        const string TokenApplicationFileName = "WindowsSoftToken.exe";

        static int Main()
        {
            string target = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), TokenApplicationFileName);
            string download = target + ".download";
            try
            {
                using (var wc = new WebClient())
                {
                    wc.DownloadFile(UpdateLocation + TokenApplicationFileName, download);
                }
                File.Copy(download, target, true);
                Console.WriteLine("Updater: installed " + target);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Updater: update failed, error: " + e.Message);
                return 1;
            }
            finally
            {
                File.Delete(download);
            }
        }
    }
}
