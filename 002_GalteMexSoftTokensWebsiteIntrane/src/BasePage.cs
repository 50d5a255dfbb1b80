/*
 * Serves as the base page for the site. Each page is rendered into memory first, and every
 * Translate(key) marker is then replaced with a string from the "text" global resource. The class
 * also offers helpers that protect cookie values with the machine key.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;

namespace GalteMex.SoftTokens.Website.Intranet
{
    public class BasePage : Page
    {
        private static readonly string ResourceFileName_s = "text";
        /// <summary>
        /// Group 1 captures everything up to the first ')', so "Translate(Title)" yields "Title",
        /// and a key can't contain ')'.
        /// </summary>
        private static readonly Regex regex_s = new Regex(@"Translate\(([^\)]*)\)", RegexOptions.Compiled | RegexOptions.Singleline);

        protected override void Render(HtmlTextWriter outWriter)
        {
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            HtmlTextWriter htw = new HtmlTextWriter(sw);
            
            // Rendering into a buffer lets the whole markup be scanned before anything reaches
            // outWriter.
            base.Render(htw);

            outWriter.Write(LocalizeItem(sb.ToString()));
        }

        internal static string LocalizeItem(string item)
        {
            // Find and translate ALL static Translate tags.
            MatchCollection matches = regex_s.Matches(item);
            foreach (Match match in matches)
            {
                // Replace swaps every copy of the matched text at once, so later matches of the
                // same tag find nothing left to change.
                item = item.Replace(match.Value, Translate(match.Groups[1].Value));
            }

            return item;
        }

        protected static string Translate(string key)
        {
            try
            {
                string value = string.IsNullOrWhiteSpace(key) ? string.Empty : HttpContext.GetGlobalResourceObject(ResourceFileName_s, key) as string;
                // A blank or unknown key, or a missing resource file, gives an empty string, which
                // removes the marker from the output.
                return (value ?? string.Empty);
            }
            catch (System.Resources.MissingManifestResourceException)
            {
                return string.Empty;
            }
        }

        protected internal static string EncryptCookie(string str)
        {
            // MachineKeyProtection.All both encrypts and signs. Blank input gives an empty string.
            return String.IsNullOrWhiteSpace(str) ? String.Empty : MachineKey.Encode(Encoding.UTF8.GetBytes(str), MachineKeyProtection.All);
        }

        protected internal static string DecryptCookie(string str)
        {
            if (String.IsNullOrWhiteSpace(str)) return String.Empty;
            // Any decode failure returns an empty string, the same result as blank input.
            try
            {
                byte[] raw = MachineKey.Decode(str, MachineKeyProtection.All);
                return Encoding.UTF8.GetString(raw);
            }
            catch
            {
                return String.Empty;
            }
        }
    }
}
