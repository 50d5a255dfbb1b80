using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Specialized;

using System.Web;


namespace GalteMex.SoftTokens.Website.Intranet
{
    /// <summary>
    /// Static client shared by all requests; one session and one current server index serve the
    /// whole application domain.
    /// </summary>
    internal static class ApiClient
    {
        private static readonly string url_s;
        /// <summary>
        /// Stored as long so Interlocked can read and write it atomically; int.MaxValue means the
        /// last failover pass reached no server.
        /// </summary>
        private static long currentServer_s;
        private static String Session
        {
            get;
            set;
        }

        delegate string Fun<T0,T1,T2>(T0 server, T1 url, out T2 bException);
        
        internal static int CurrentServer
        {
            get
            {
                return Convert.ToInt32(Interlocked.Read(ref currentServer_s));
            }
            set
            {
                Interlocked.Exchange(ref currentServer_s, Convert.ToInt64(value));
            }
        }

        /// <summary>
        /// Returns whether any API server under the authentication server configuration are reachable
        /// </summary>
        internal static Boolean Connectivity
        {
            get
            {
                // Only the failover pass in APICallInner sets int.MaxValue, so this reflects the
                // last session attempt, not each call.
                return (CurrentServer != int.MaxValue);
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2207:InitializeValueTypeStaticFieldsInline")]
        static ApiClient()
        {
            url_s = "https://{0}/galtemex/api/authentication/v4/RawHttpWithSSL/";

			// The handler is installed only if none exists yet, so one already set elsewhere in
			// the process is kept.
			if (ServicePointManager.ServerCertificateValidationCallback == null)
			{
				ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback( (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
					{
						return sslPolicyErrors == SslPolicyErrors.None;
					} );
			}

			CurrentServer = 0;
		}

		internal static bool Verify(string username, string password, string validate, string usertype, out string result)
		{
			result = string.Empty;

			Dictionary<string, string> arguments = new Dictionary<string, string>();
			arguments.Add("username", username);
			arguments.Add("password", password);
			arguments.Add("validate", validate);
			arguments.Add("usertype", usertype);

			try
			{
				result = APICall("verify", arguments, APIMethodType.Post);

				Dictionary<string, string> resultPairs = ParseApiJson(result);

				// A failure that says the user has no tokens or no OTP match still proves the
				// server answered and knows the user, so it counts as true.
				if (resultPairs != null
					&& resultPairs.ContainsKey("result")
					&& (    resultPairs["result"] == "success"
						 || (    resultPairs["result"] == "failure"
							  && (    resultPairs["details"].StartsWith("user has no tokens assigned")
								   || resultPairs["details"].StartsWith("no OTP match")
								 )
							)
					   )
				)
				{
					// authentication server was reachable, the username exists
					return true;
				}

				return false;
			}
			catch (Exception e)
			{
				Exception inner = (e.InnerException != null) ? e.InnerException : e;
				result = inner.Message;
				return false;
			}
		}

		/// <summary>
		/// List all the soft tokens for a given account
		/// </summary>
		/// <param name="username">The username of the account</param>
		/// <param name="usertype">Always use "Distiguished"</param>
		/// <param name="result">If the call externally succeeds (see return code) then this string contains all the token details in JSON format. Otherwise it contains an error message</param>
		/// <returns>True if the call externally succeeds (even if the server responds with an error message). False if there is some internal fault.</returns>
		internal static bool List(string username, string usertype, out string result)
		{
			result = String.Empty;

			Dictionary<String, String> arguments = new Dictionary<string, string>();
			arguments.Add("username", username);
			if (usertype != null) arguments.Add("usertype", usertype);

			try
			{
				result = APICall("list", arguments, APIMethodType.Post);

				Dictionary<String, String> resultPairs = ParseApiJson(result);

				// "no tokens found" counts as success: the account exists but holds no tokens, and
				// result then carries that reply.
				if (resultPairs != null && resultPairs.ContainsKey("result") &&
                    (resultPairs["result"] == "success" || (resultPairs["result"] == "failure" && resultPairs["details"] == "no tokens found"))
                    )
				{
					// authentication server was reachable, the username exists
					return true;
				}

				return false;
			}
			catch (Exception e)
			{
				Exception inner = (e.InnerException != null) ? e.InnerException : e;
				result = inner.Message;
				return false;
			}
		}

		internal static bool AnonVerifyOtp(string username, string otp, out string result)
		{
			result = String.Empty;

			Dictionary<String, String> arguments = new Dictionary<string, string>();
			arguments.Add("username", username);
			arguments.Add("otp", otp);

			try
			{
				// Returns true whenever a reply string arrives; the caller must read result to
				// learn whether the OTP matched.
				result = APICall("anonverifyotp", arguments, APIMethodType.Get);
				return true;
			}
			catch (Exception e)
			{
				Exception inner = (e.InnerException != null) ? e.InnerException : e;
				result = inner.Message;
				return false;
			}
		}

        /// <summary>
        /// Call the maintained session.
        /// If it fails on the first call (i.e. perhaps there's an expired session in place), attempt a second call with an updated session key
        /// </summary>
        private static string APICall(string method, Dictionary<string,string> arguments, APIMethodType calltype = APIMethodType.Post)
        {
            // Blank session means none has been obtained in this process yet, so one is requested
            // before the first call.
            string session = Session;


            // first time only - if session is not known (IIS process recycles), request it
            if (String.IsNullOrWhiteSpace(session))  UpdateSession(session);

			string response = string.Empty;

            // At most two attempts: a null parse (transport error) or "unauthorized" renews the
            // session once, then the second reply is returned as is.
            for (int i = 0; i < 2; i++)
            {
                session = Session;

                arguments["session"] = session;    // inject the current session ID as "session"

                response = APICallInner(method, arguments, calltype, false);

                // A plain-text answer, such as anonverifyotp's "Verified OK", is the reply itself.
                if (response.Length > 0 && response[0] != '{' && response.IndexOf("Exception", StringComparison.OrdinalIgnoreCase) < 0) break;

                Dictionary<string, string> outputVars = ParseApiJson(response);

                // The failed session is passed on so UpdateSession can skip renewal if another
                // thread already replaced it.
                if (outputVars == null || (outputVars.ContainsKey("result") && outputVars["result"] == "unauthorized"))
                {
                    UpdateSession(session);
                }
                else
                {
                    break;
                }
            }

            return response;
        }

        /// <summary>
        /// Get new session details from the API.
        /// Thread-duplications should be avoided (i.e. Two different asp.net threads simultaneously calling this function while the session is invalid will result in one joining the other waiting for the main process to complete)
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void UpdateSession(string oldSession)
        {
            /// If the session was updated while this thread was waiting to be started, we can feel free to return, as it is no longer needed to update
            string session = Session;
            // Synchronized makes concurrent callers queue; a waiter that finds a different
            // non-blank session returns at once instead of renewing again.
            if (!String.IsNullOrWhiteSpace(session) && session != oldSession) return;

			Dictionary <String,String> arguments = new Dictionary<String, String>();

            // Only the challenge request uses failover across servers; the newsession call that
            // follows goes to the server it picked.
            string response = APICallInner("getchallenge", arguments, APIMethodType.Get, true);
			if (String.IsNullOrWhiteSpace(response)) throw new Exception("Failed to call GetChallenge");

            // response is JSON, this mostly said to ensure the data exists before attempting to respond
            arguments = ParseApiJson(response);
			if (arguments == null) throw new Exception(String.Format("GetChallenge call failed, server response: {0}", response ?? "<null>"));


            /// CHECK FOR SUCCESS
            if (arguments.ContainsKey("result") && arguments["result"] == "success")
            {
                if (arguments.ContainsKey("details"))
                {
                    string challenge = arguments["details"];
                    string recomputedResponse = ComputeResponse(challenge);

					Dictionary<String, String> argumentsNetSession = new Dictionary<String,String>();
					argumentsNetSession.Add("response", recomputedResponse);

                    response = APICallInner("newsession", argumentsNetSession, APIMethodType.Post, false);
					if (String.IsNullOrWhiteSpace(response)) throw new Exception("Failed to call NewSession");

                    arguments = ParseApiJson(response);
					if (arguments == null) throw new Exception(String.Format("NewSession call failed, server response: {0}", response ?? "<null>"));

                    if (arguments.ContainsKey("result") && arguments["result"] == "success")
                    {
                        if (arguments.ContainsKey("details"))
                        {
                            Session = arguments["details"];
                        }
                        else
                        {
                            throw new Exception("NewSession missing required key 'Details'");
                        }
                    }
                    else
                    {
                        if (arguments.ContainsKey("result"))
                        {
                            // An "error" result with details "unknown" is reported as a likely bad
                            // client key.
                            if (arguments["result"] == "error" && arguments.ContainsKey("details") && arguments["details"] == "unknown") throw new Exception("NewSession failed. ClientKey is likely to be invalid.");
                            throw new Exception("NewSession failed. Result = " + response);
                        }
                        else
                        {
                            throw new Exception("NewSession missing required key 'Result'");
                        }
                    }
                }
                else
                {
                    throw new Exception("GetChallenge missing required key 'details'");
                }
            }
            else
            {
                if (arguments.ContainsKey("result"))
                {
                    throw new Exception("GetChallenge failed. Result = " + response);
                }
                else
                {
                    throw new Exception("GetChallenge output missnig required key 'result'");

                }
            }
        }

        /// <summary>
        /// Sign the base64 challenge with the configured client key and return the base64 signature
        /// </summary>
        private static string ComputeResponse(string challenge)
        {
            // The challenge must be valid base64 or FromBase64String throws; the reply is the
            // base64 HMAC-SHA1 of the decoded bytes keyed with ClientKey, 20 bytes giving 28
            // characters.
            byte[] challengeBytes = Convert.FromBase64String(challenge);
            HMACSHA1 hmac = new HMACSHA1(ApiConfig.ClientKey);
            byte[] signature = hmac.ComputeHash(challengeBytes);
            string response = Convert.ToBase64String(signature);
            return response;
        }

        /// <summary>
        /// Actually call the API.  It returns a strign containing the response as-is.  It's expected this is in JSON format.
        /// </summary>
        private static string APICallInner(string function, Dictionary<string, string> arguments, APIMethodType methodType, Boolean failover)
        {
			// Sends one request to one server; bWebException is true only for a WebException, and
			// other failures come back as an "Exception: ..." string.
			Fun<string, string, bool> fn = delegate(string server, string strUrl, out bool bWebException)  
			{
				bWebException = false;

                switch (methodType)
                {
                    #region Get/Put/Delete

                    case APIMethodType.Get:
                    case APIMethodType.Put:
                    case APIMethodType.Delete:
                    {
                        StringBuilder urlBuilder = new StringBuilder(strUrl);
                        urlBuilder.Append(function);

                        Boolean first = false;
                        foreach (String key in arguments.Keys)
                        {
                            // The first argument is preceded by '?', the rest by '&'; keys and
                            // values are URL-escaped and a null value is sent empty.
                            urlBuilder.Append((first) ? '&' : '?');
                            first = true;
                            urlBuilder.Append(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(arguments[key] ?? String.Empty));
                        }
							
                        WebRequest request;
                        try
                        {
                            request = WebRequest.Create(urlBuilder.ToString());
                            // Timeout is configured in seconds; WebRequest expects milliseconds,
                            // so 60 becomes 60000.
                            request.Timeout = ApiConfig.Timeout * 1000;
                        }
                        catch (System.Exception ex)
                        {
                            throw new System.Exception("Bad API Request String : "+urlBuilder, ex);
                        }
                            
                        switch (methodType)
                        {
                            case APIMethodType.Get: request.Method = "GET"; break;
                            case APIMethodType.Put: request.Method = "PUT"; break;
                            case APIMethodType.Delete: request.Method = "DELETE"; break;
                            case APIMethodType.Post: request.Method = "POST"; break;
                        }
							

                        try
                        {
                            using (WebResponse resp = request.GetResponse())
                            {
                                Stream respStream = resp.GetResponseStream();

                                byte[] respBytes = ReadStream(respStream);
                                // The response is decoded as ASCII, so any non-ASCII byte becomes '?'.
                                return Encoding.ASCII.GetString(respBytes);
                            }
                        }
                        catch (WebException wEx)
                        {
                            bWebException = true;
                            return HandleWebException(wEx, server);
                        }
                        catch (System.Exception ex)
                        {
                            return "Exception: "+(ex.Message ?? "no description");
                        }
                    }

                    #endregion

                    #region Post

                    case APIMethodType.Post:
						using (WebClient wc = new WebClient())
						{
							NameValueCollection arg = new NameValueCollection();

							foreach (String key in arguments.Keys)
							{
								arg.Add(key, arguments[key]);
							}

							try
							{
								byte[] response = wc.UploadValues(strUrl + function, arg);
								// An empty body is turned into a readable message rather than an
								// empty string.
								return (response == null || response.Length == 0) ? "No response received" : Encoding.ASCII.GetString(response);
							}
							catch (WebException wEx)
							{
								bWebException = true;
								return HandleWebException(wEx, server);
							}
							catch (System.Exception ex)
							{
								return "Exception: " + (ex.Message ?? "no description");
							}
						}

                    #endregion

                    default:
                        throw new InvalidOperationException("Invalid HTTP method");
                }
            };

            string response = string.Empty;
            bool bException = false;

            // each time we need to retrieve the session we attempt multiple servers (cross-domain servers) to get a valid response
            // first set it up for failover, but normally we are only accessing 1 server (or all down)
            int start = (ApiClient.CurrentServer == int.MaxValue) ? 0 : ApiClient.CurrentServer;

            if (!failover)
            {
                // Non-failover calls use the current server only; no other server is tried.
                String server = ApiConfig.Servers[start];

                string strUrl = string.Format(url_s, server);

                // send the request
                response = fn(server, strUrl, out bException);
            }
            else
            {
                for (int i = 0; i < ApiConfig.Servers.Count; i++)
                {
                    int index = start + i;
                    // Wraps around the list, so with 3 servers and start 2 the order is 2, 0, 1.
                    if (index >= ApiConfig.Servers.Count) index -= ApiConfig.Servers.Count;

                    String server = ApiConfig.Servers[index];

                    string strUrl = string.Format(url_s, server);

                    // send the request
                    response = fn(server, strUrl, out bException);
                    if (!bException)
                    {
                        // we've succeeded, mark this to be the next defaulted index.
                        ApiClient.CurrentServer = index;
                        break;
                    }
                }

                if (bException)
                {
                    // we've failed to reach any of the servers, mark it as failed so we don't keep attempting.
                    ApiClient.CurrentServer = int.MaxValue;
                }
            }

            return response;
        }

        #region Helper Method

        private static string HandleWebException(WebException ex, String server)
        {
            bool foundMessage = false;
            // The returned text always contains "WebException", which ParseApiJson treats as a
            // transport failure and maps to null.
            string message = string.Format("WebException for server {0}: ", server);

            //Lets Try to get some more details for th webexception
            if (!string.IsNullOrEmpty(ex.Message))
            {
                message += ex.Message;
                message += " ";
                foundMessage = true;
            }
            if (ex.Response != null && ex.Response is HttpWebResponse)
            {
                // Disposing the error response releases its connection after its body has been
                // read into the message.
                using (HttpWebResponse response = (HttpWebResponse)ex.Response)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string someErrorDetails = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(someErrorDetails)) 
                        {
                            message += someErrorDetails;
                            foundMessage = true;
                        }
                    }
                }
            }

            if (!foundMessage) message += "no description";
            return message;
        }

        /// <summary>
        /// Reads the stream to the end in 1024-byte reads and joins them into one array sized to
        /// the total read.
        /// </summary>
        private static byte[] ReadStream(System.IO.Stream stream)
        {
            List<byte[]> chunks = new List<byte[]>();

            int length = 0;
            byte[] buffer = new byte[1024];
            
            while (true)
            {
                int ret = stream.Read(buffer, 0, 1024);

                if (ret == 0) break;
                
                length += ret;

                byte[] chunk = new byte[ret];
                Array.Copy(buffer, chunk, ret);

                chunks.Add(chunk);
            }

            // Empty whole stream - merge the chunks
            byte[] results = new byte[length];

            int lastpos = 0;
            foreach (byte[] chunk in chunks)
            {
                Array.Copy(chunk, 0, results, lastpos, chunk.Length);
                lastpos += chunk.Length;
            }

            return results;
        }

        /// <summary>
        /// Simple JSON key-value pair (only one level) parser for response output.
        /// </summary>
        /// <param name="str">Raw JSON string</param>
        /// <returns>A dictionary with string key-value pairs</returns>
        private static Dictionary<string, string> ParseApiJson(String str)
        {
            // Any reply containing "WebException", in any case, is reported as null, even inside a
            // value.
            if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(str, "WebException", System.Globalization.CompareOptions.IgnoreCase) != -1)
            {
                return null;
            }

            int i = 0;
            // read first char must be a '{'
            if (str[i] != '{')
            {
                throw new System.FormatException("Invalid JSON Block - Expected \"{\", received \"" + str[i] + "\"" + System.Environment.NewLine + str);
            }

            Dictionary<String, String> output = new Dictionary<String, String>();

            // each iteration handles a single key-value pair
            i++;
            String key, value;
            // Only a flat object is expected; each pass takes one quoted key and its value until
            // the closing brace.
            while (str[i] != '}')
            {
                key = ParseJSONKey(str, ref i);
                value = ParseJSONValue(str, ref i);
                output.Add(key, value);

                while (str[i] == ' ') i++;
            }

            return output;
        }

        private static string ParseJSONKey(String JSONString, ref int readIndex)
        {
            int start = JSONString.IndexOf('"', readIndex);
            int end, bracket;
            int brace = JSONString.IndexOf('{', readIndex);
            bracket = JSONString.IndexOf('[', readIndex);

            if (start == -1) throw new FormatException("Invalid JSON String - No Key Start");
            if (brace != -1 && brace < start) throw new FormatException("Invalid JSON String - Brace before Key");
            if (bracket != -1 && bracket < start) throw new FormatException("Invalid JSON String - Bracket before Key");
            start++;
            end = JSONString.IndexOf('"', start);
            brace = JSONString.IndexOf('{', start);
            bracket = JSONString.IndexOf('[', start);
            if (end == -1) throw new FormatException("Invalid JSON String - No Key End");
            if (brace != -1 && brace < start) throw new FormatException("Invalid JSON String - Brace inside Key");
            if (bracket != -1 && bracket < start) throw new FormatException("Invalid JSON String - Bracket inside Key");

            string key = JSONString.Substring(start, end - start);
            readIndex = end + 1;
            return key;
        }

        private static string ParseJSONValue(String JSONString, ref int readIndex)
        {
            int start = JSONString.IndexOf('"', readIndex);
            int end, bracket;
            int brace = JSONString.IndexOf('{', readIndex);
            bracket = JSONString.IndexOf('[', readIndex);

            if (start == -1) throw new FormatException("Invalid JSON String - No Value Start");
            // A '[' or '{' before the next quote marks a nested value, which is returned whole,
            // brackets included, as raw text.
            if ((bracket != -1 && bracket < start) || (brace != -1 && brace < start))
            {
				// This value is an array/nested JSON (uses [] or {} containers rather than ".."
				char left, right;
				int outindex;
                if (bracket != -1 && (bracket < brace || brace == -1))
                {
                    left = '[';
                    right = ']';
                    outindex = bracket;
                }
                else
                {
                    left = '{';
                    right = '}';
                    outindex = brace;
                }
                int count = 1;
                int searchFrom = outindex + 1;
                // Counts only the chosen bracket kind, so the other kind inside, or a bracket
                // inside a quoted string, is not matched.
                while (count > 0)
                {
                    start = JSONString.IndexOf(left, searchFrom);
                    end = JSONString.IndexOf(right, searchFrom);

					// find the brace (left or right) that is positioned first after [searchFrom]
                    if (start != -1 && (start < end || end == -1))
                    {
						// if it's an opened brace (i.e. "{", increase our unclosed brace count and continue looking for more braces to look at as we have left the previous brace open)
                        count++;
                        searchFrom = start + 1;
                    }
                    else if (end != -1)
                    {
						// if it's a closed brace (i.e "}", decrease out unclosed brace count and continue looking for more braces to look at as we have (potentially) closed a previous brace in this case
                        count--;
                        searchFrom = end + 1;
                    }
                    else
                    {
						// if we can't find an open or closed brace, then we have an error (the brace count has exceeded and non-existance close still is remaining)
                        throw new FormatException("Invalid JSON String - Mismatched number of " + left + " and " + right);
                    }
                }
                // end points just past the closing bracket, so the substring runs from the opening
                // bracket to the closing one.
                end = searchFrom;
                start = outindex;
                readIndex = end;
            }
            else
            {
                start++;
                end = JSONString.IndexOf('"', start);

                if (end == -1) throw new FormatException("Invalid JSON String - No Value End");
                readIndex = end + 1;
            }

            string value = JSONString.Substring(start, end - start);
            return value;
        }
        #endregion
    }
}
