/*
 * Registers a resolver, when the module loads, that serves DotNetZip and Newtonsoft.Json from
 * images embedded in this assembly instead of files on disk. Names are matched by substring, so
 * any requested assembly whose name contains either word gets that embedded image.
 */
using System;
using System.Reflection;
using System.IO;

namespace DesktopSoftToken
{
    internal static class ModuleInitializer
    {
        /// <summary>
        /// Runs before other code in the module, so the handler is in place before any type needing
        /// these libraries is loaded.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void SetHandler()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                if (args.Name.IndexOf("DotNetZip") != -1)
                    using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DesktopSoftToken.Misc.DotNetZip.dll"))
                    {
                        var destArray = new byte[manifestResourceStream.Length];
                        manifestResourceStream.Read(destArray, 0, destArray.Length);
                        return Assembly.Load(destArray);
                    }
                else if (args.Name.IndexOf("Newtonsoft") != -1)
                    using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DesktopSoftToken.Misc.Newtonsoft.Json.dll"))
                    {
                        var destArray = new byte[manifestResourceStream.Length];
                        manifestResourceStream.Read(destArray, 0, destArray.Length);
                        return Assembly.Load(destArray);
                    }
                // Returning null leaves any other assembly unresolved by this handler.
                return null;
            };
        }
    }
}
