using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using Microsoft.Win32;

namespace DesktopSoftToken
{
    /// <summary>
    /// Shared helpers: the token store, web requests and encodings.
    /// </summary>
    static class Util
    {
        /// <summary>
        /// The token store: one folder per token (named by its customer id) holding token.json.
        /// </summary>
        internal static IsolatedStorageFile Store
        {
            get
            {
                return IsolatedStorageFile.GetUserStoreForAssembly();
            }
        }

        /// <summary>
        /// Whether Windows' "use FIPS compliant algorithms" policy is switched on.
        /// </summary>
        internal static bool GetFipsMode()
        {
            object enabled = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", "Enabled", 0);
            return enabled is int && (int)enabled != 0;
        }

        /// <summary>
        /// Returns the body of an HTTP GET, through the proxy the settings name.
        /// </summary>
        internal static string LoadURL(string url)
        {
            using (WebClient client = new WebClient())
            {
                if (DesktopSoftToken.Properties.Settings.Default.UseProxy)
                {
                    WebProxy myProxy = new WebProxy(DesktopSoftToken.Properties.Settings.Default.ProxyAddress, DesktopSoftToken.Properties.Settings.Default.ProxyPort);
                    myProxy.BypassProxyOnLocal = DesktopSoftToken.Properties.Settings.Default.ByPass;
                    client.Proxy = myProxy;
                }
                else
                {
                    client.Proxy = WebRequest.DefaultWebProxy;
                }
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// Bytes to URL-safe text: Base64 with '-' for '+', '_' for '/' and no '=' padding.
        /// </summary>
        internal static string URLencode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// The reverse of URLencode.
        /// </summary>
        internal static byte[] URLdecode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        /// <summary>
        /// Reads a whole file of the token store, e.g. "customer/token.json".
        /// </summary>
        internal static string ReadIsolatedFileString(string path)
        {
            using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(path, FileMode.Open, FileAccess.Read, Store))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Writes a whole file of the token store, creating its folder.
        /// </summary>
        internal static void WriteIsolatedFileString(string path, string text)
        {
            string dir = Path.GetDirectoryName(path);
            if (!String.IsNullOrEmpty(dir))
                Store.CreateDirectory(dir);
            using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(path, FileMode.Create, FileAccess.Write, Store))
            using (StreamWriter writer = new StreamWriter(stream))
            {
                writer.Write(text);
            }
        }

        internal static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[4096];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, read);
        }

        /// <summary>
        /// Empties the token store.
        /// </summary>
        internal static void ResetStore()
        {
            foreach (string dir in DesktopSoftTokenProgram.getTokenNames())
                DesktopSoftTokenProgram.deleteToken(dir);
        }
    }
}
