/*
 * Holds the API client's settings (server list, binary client key and timeout in seconds), filled
 * once by Parse from raw configuration strings. Parse checks each value in turn and returns at the
 * first bad one. parsed_s becomes true only after every check passes, and Valid reports that flag.
 * ApiClient reads Servers, ClientKey and Timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

using System.Web;


namespace GalteMex.SoftTokens.Website.Intranet
{
    public static class ApiConfig
    {
        private static readonly Object lockcfg = new Object();
        /// <summary>
        /// Accepts 1 to 999 with no leading zero: "60" passes, while "0", "060" and "1000" fail.
        /// </summary>
        private static readonly Regex regexTimeoutCheck = new Regex(@"^[1-9]\d{0,2}$");
        /// <summary>
        /// At least 16 pairs of hex digits.
        /// </summary>
        private static readonly Regex regexClientKeyCheck = new Regex(@"^([a-fA-F0-9]{2}){16,}$");

		/// <summary>
		/// Stays false until one Parse call gets through every check, so a call that failed part
		/// way can be repeated.
		/// </summary>
		private static bool parsed_s = false;

        internal static List<String> Servers
        {
            // Synchronized on a static accessor locks on the type, so reads wait while another
            // thread sets a value through these accessors.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get;

            private set;
        }

		internal static Byte[] ClientKey
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			get;

			private set;
		}

        internal static Int32 Timeout
        {
			[MethodImpl(MethodImplOptions.Synchronized)]
			get;

			private set;
        }
		
		#region Constructors
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2207:InitializeValueTypeStaticFieldsInline")]
        static ApiConfig()
        {
			ClientKey = null;
			Servers = new List<string>();
			Timeout = 60;
        }

		internal static void Parse(String address, String key, String timeout)
		{
			// A blank address or key returns before taking the lock and leaves parsed_s false.
			// Tracing needs a current HTTP context.
			if (String.IsNullOrWhiteSpace(address) || String.IsNullOrWhiteSpace(key))
			{
				HttpContext.Current.Trace.Write("Config.Parse: API server not configured");
				return;
			}

			lock (lockcfg)
			{
				// After one complete parse, later calls keep the first values and ignore new
				// arguments.
				if (parsed_s) return;

				string[] addrs = address.Split(',');
				// " srv1 , srv2" becomes ["srv1","srv2"], while "srv1,," gives empty entries and
				// is rejected below.
				Servers = addrs.Select(s => s.Trim()).ToList();

				if (Servers.Any(s => String.IsNullOrWhiteSpace(s)))
				{
					HttpContext.Current.Trace.Write("The 'API server' configuration element contains invalid data.");
					Servers = new List<string>();
					return;
				}

				string str;
				str = key.Trim();

				if (regexClientKeyCheck.IsMatch(str))
				{
					// Takes each even index and reads two hex digits, so "0aFF" gives bytes 0x0A
					// and 0xFF. A 32-digit key gives 16 bytes.
					ClientKey = Enumerable.Range(0, str.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(str.Substring(x, 2), 16)).ToArray<byte>();
				}
				else
				{
					HttpContext.Current.Trace.Write("The 'API key' configuration element contains invalid data.");
					return;
				}

				if (!String.IsNullOrWhiteSpace(timeout))
				{
					str = timeout.Trim();

					if (!regexTimeoutCheck.IsMatch(str))
					{
						HttpContext.Current.Trace.Write("Invalid data for 'API timeout' configuration element. The valid range is 1 - 999.");
						return;
					}
					// Seconds. ApiClient multiplies this by 1000 for the request timeout.
					Timeout = Convert.ToInt32(str);
				}

				parsed_s = true;
			}
		}
        #endregion
		
		internal static Boolean Valid
		{
			get
			{
				return parsed_s;
			}
		}

	}
}
