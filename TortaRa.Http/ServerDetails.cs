/*
 * Holds process-wide configuration in static properties that LoadFromXmlDocument fills. It reads
 * request settings, scope, oAuth parameters and the proxy from a local XML document, then
 * downloads a remote configuration from the Credentials URL through ReadFromServer. That text is
 * passed through SharedDll, split into oAuth properties with regular expressions, and passed back
 * through SharedDll into a backup file beside TokenFile. The order matters: Proxy must be set
 * before the download, and TokenFile before the backup is written. Calling the loader again
 * replaces the values it sets.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Xml;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
namespace TortaRa.Http
{
    public class AuthorizationProcessException : Exception
    {
        /// <summary>
        /// The internal constructor means only this assembly can raise this exception.
        /// </summary>
        internal AuthorizationProcessException(string message) : base(message)
        {
        }

    }
    public static class ServerDetails
    {
        #region Properties

        /// <summary>
        /// Pairs of element name and text from any oAuthParams element, kept in document order with
        /// duplicates preserved.
        /// </summary>
        public static List<Tuple<string, string>> oAuthParams { get; set; }

        public static string ContentType { get; set; }

        public static HttpMethod Method { get; set; }

        public static string LocalPath { get; set; }

        public static HttpMethods.AccessLevel AccessLevel { get; set; }

        public static List<Tuple<string, string>> RequestHeaders { get; set; }

        /// <summary>
        /// Only element names are kept, so repeated names collapse into one entry.
        /// </summary>
        public static HashSet<string> ResponseHeaders { get; set; }

        public static string TaxEntity { get; set; }

        public static FileInfo TokenFile { get; set; }

        public static string UserId { get; set; }
        #endregion

        #region oAuth details

        public static string ClientId { get; set; }
        public static string ClientSecret { get; set; }
        public static Uri LogoutEndPointUrl { get; set; }
        public static string Scope { get; set; }
        public static Uri TokenEndPoint { get; set; }
        public static Uri AuthorizationEndPoint { get; set; }
        public static Uri AuthorizationCodeRedirectURL { get; set; }
        public static Uri BaseURL { get; set; }
        public static string ServerToken { get; set; }
        public static WebProxy Proxy { get; set; }

        #endregion
        public static string VendorName { get; set; }

        public static void LoadFromXmlDocument(XmlDocument doc)
        {
            // Both header collections are recreated on each load, so entries from an earlier
            // document never carry over.
            RequestHeaders = new List<Tuple<string, string>>();
            // Each child of RequestHeaders under the root becomes a header, e.g.
            // <Accept>application/json</Accept> gives ("Accept", "application/json").
            foreach (XmlNode node in doc.SelectNodes("*/RequestHeaders/*"))
                RequestHeaders.Add(new Tuple<string, string>(node.Name, node.InnerText));

            ResponseHeaders = new HashSet<string>();
            foreach (XmlNode node in doc.SelectNodes("*/ResponseHeaders/*"))
                ResponseHeaders.Add(node.Name);

            // Content-Type is optional and defaults to an empty string, whereas Method,
            // AccessLevel, LocalPath, TokenFile, TaxEntity and UserID must exist or a
            // NullReferenceException is thrown.
            ContentType = doc.SelectSingleNode("*/Content-Type") == null ? "" : doc.SelectSingleNode("*/Content-Type").InnerText;
            Method = new HttpMethod(doc.SelectSingleNode("*/Method").InnerText);
            // Parsing ignores case, and a name that is not in the enum throws ArgumentException.
            AccessLevel = (HttpMethods.AccessLevel)Enum.Parse(typeof(HttpMethods.AccessLevel), doc.SelectSingleNode("*/AccessLevel").InnerText, true);
            LocalPath = doc.SelectSingleNode("*/LocalPath").InnerText;

            TokenFile = new FileInfo(doc.SelectSingleNode("*/TokenFile").InnerText);

            TaxEntity = doc.SelectSingleNode("*/TaxEntity").InnerText;
            UserId = doc.SelectSingleNode("*/UserID").InnerText;

            #region Get the oAuth section

            {
                string value = string.Empty;
                // "//Scope" matches at any depth, and the texts are joined with single spaces,
                // e.g. read and write give "read write"; with no Scope elements the result is
                // empty.
                foreach (XmlNode node in doc.SelectNodes("//Scope"))
                    value += node.InnerText + " ";
                Scope = value.Trim();

                oAuthParams = new List<Tuple<string, string>>();
                foreach (XmlNode node in doc.SelectNodes("//oAuthParams/*"))
                    oAuthParams.Add(new Tuple<string, string>(node.Name, node.InnerText));

                #region get the proxy server details
                {
                    // The ProxyAddress element must exist, but a blank value means no proxy;
                    // resetting to null first keeps a previous load's proxy from lingering.
                    string proxyAddress = doc.SelectSingleNode("*/ProxyAddress").InnerText;
                    Proxy = null;
                    if (!string.IsNullOrWhiteSpace(proxyAddress))
                    {
                        // The port is read only when an address is given and must parse into the 0
                        // to 65535 range, or Parse throws.
                        UInt16 proxyPort = UInt16.Parse(doc.SelectSingleNode("*/ProxyPort").InnerText);
                        Proxy = new WebProxy(proxyAddress, proxyPort);

                        // An absent flag counts as false, while a present one must read true or
                        // false (in any case) or bool.Parse throws.
                        Proxy.UseDefaultCredentials = doc.SelectSingleNode("*/ProxyUseDefaultCredentials") != null && bool.Parse(doc.SelectSingleNode("*/ProxyUseDefaultCredentials").InnerText);
                        if (!Proxy.UseDefaultCredentials)
                        {
                            // A missing username or password becomes an empty string rather than
                            // an error.
                            string username = doc.SelectSingleNode("*/ProxyUsername") == null ? string.Empty : doc.SelectSingleNode("*/ProxyUsername").InnerText;
                            string password = doc.SelectSingleNode("*/ProxyPassword") == null ? string.Empty : doc.SelectSingleNode("*/ProxyPassword").InnerText;

                            Proxy.Credentials = new NetworkCredential(username, password);
                        }
                    }
                }
                #endregion
            }
            #endregion

            // The server is contacted after the proxy section above is read, so the download goes
            // through this document's proxy.
            GetDetailsFromServer(new Uri(doc.SelectSingleNode("*/Credentials").InnerText));
        }

        #region Server configuration

        /// <summary>
        /// The downloaded text is treated as key=value lines. Because "." stops at a newline, each
        /// group captures to the end of its line, and Trim removes a trailing carriage return.
        /// Matching is case-sensitive and the first occurrence wins. A missing key yields an empty
        /// string, which makes the mandatory Uri constructors throw UriFormatException, while
        /// LogoutURL alone may be absent and then becomes null.
        /// </summary>
        static void GetDetailsFromServer(Uri serverPath)
        {
            byte[] bytes = ReadFromServer(serverPath);
            string value = SharedDll.GetValueFrom(bytes);

            //parse it
            ClientId = Regex.Match(value, "ClientID=(.*)").Groups[1].Value.Trim();
            ClientSecret = Regex.Match(value, "ClientSecret=(.*)").Groups[1].Value.Trim();
            ServerToken = Regex.Match(value, "ServerToken=(.*)").Groups[1].Value.Trim();
            BaseURL = new Uri(Regex.Match(value, "BaseURL=(.*)").Groups[1].Value.Trim());

            AuthorizationEndPoint = new Uri(Regex.Match(value, "AuthorizeURL=(.*)").Groups[1].Value.Trim());
            TokenEndPoint = new Uri(Regex.Match(value, "TokenURL=(.*)").Groups[1].Value.Trim());
            AuthorizationCodeRedirectURL = new Uri(Regex.Match(value, "AuthorizationCodeRedirectURL=(.*)").Groups[1].Value.Trim());

            VendorName = Regex.Match(value, "VendorName=(.*)").Groups[1].Value.Trim();
            string logoutURL = Regex.Match(value, "LogoutURL=(.*)").Groups[1].Value.Trim();
            LogoutEndPointUrl = logoutURL == string.Empty ? null : new Uri(logoutURL);


            //Save it as a backup 
            SaveServerDetails(value);
        }

        /// <summary>
        /// Sends a HEAD request to check the status, then a GET for the bytes, showing a waiting
        /// form meanwhile. Each call is polled every 100 ms, and the form is refreshed so it stays
        /// responsive while the calling thread blocks. Any exception counts as a failed attempt:
        /// retry 1 to 3 logs and sleeps 3 s, and retry 4 rethrows the innermost exception, so there
        /// are at most four attempts.
        /// </summary>
        static byte[] ReadFromServer(Uri serverPath)
        {
            byte[] bytes = null;
            int retry = 0;
            using (frmWaitingForServer wait = new frmWaitingForServer(3, "Reading server configuration details....."))
            {
                wait.Show();
                do
                {
                    try
                    {
                        using (HttpClient httpClient = new HttpClient(new HttpClientHandler() { Proxy = Proxy }))
                        {
                            using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Head, serverPath))
                            {
                                var task = httpClient.SendAsync(requestMessage);
                                // RequestTimeout is in milliseconds and applies separately to the
                                // HEAD and to the GET, so one attempt can last up to twice that
                                // long.
                                DateTime timeout = DateTime.Now.AddMilliseconds(Properties.Settings.Default.RequestTimeout);
                                while (!task.IsCompleted)
                                {
                                    if (DateTime.Now > timeout)
                                    {
                                        Trace.TraceWarning("Http {0} request to {1} has timed out", HttpMethod.Head, serverPath.Host);
                                        throw new TimeoutException();
                                    }
                                    task.Wait(100);
                                    wait.Refresh();
                                }
                                
                                var response = task.Result;
                                // A non-success HEAD raises RequestException, which the catch
                                // below treats like any other failure and retries.
                                if (!response.IsSuccessStatusCode)
                                    throw new RequestException(response.StatusCode, HttpMethods.GetResponseText(response), serverPath);
                            }
                            var task2 = httpClient.GetByteArrayAsync(serverPath);
                            DateTime timeout2 = DateTime.Now.AddMilliseconds(Properties.Settings.Default.RequestTimeout);
                            while (!task2.IsCompleted)
                            {
                                if (DateTime.Now > timeout2)
                                {
                                    Trace.TraceWarning("Http {0} request to {1} has timed out", Method.Method, serverPath.Host);
                                    throw new TimeoutException();
                                }
                                task2.Wait(100);
                                wait.Refresh();
                            }
                            bytes = task2.Result;                            
                        }
                        return bytes;
                    }
                    catch (Exception ex)
                    {
                        retry++;
                        wait.SetRetry(retry);
                        // Unwrapping reaches the innermost cause, e.g. the HttpRequestException
                        // inside the AggregateException that task.Result throws.
                        while (ex.InnerException != null)
                            ex = ex.InnerException;

                        if (retry > 3)
                            throw ex;
                        else
                        {
                            Trace.TraceWarning("ReadFromServer error {0}\r\nRetry count is {1}", ex.Message, retry);
                            System.Threading.Thread.Sleep(3000);
                        }
                    }
                } while (true);
            }
        }

        /// <summary>
        /// The file name is fixed, and it sits in TokenFile's directory. FileMode.Create overwrites
        /// an earlier backup, and write failures are only traced, so the configuration load still
        /// succeeds.
        /// </summary>
        static void SaveServerDetails(string details)
        {
            byte[] encryptedBytes = SharedDll.GetValueFrom(details);
            string cacheFileName = Path.Combine(TokenFile.DirectoryName, "Server Details.bak");
            try
            {
                using (FileStream fs = new FileStream(cacheFileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    fs.Write(encryptedBytes, 0, encryptedBytes.Length);
                }
           }
            catch(Exception ex)
            {
                string traceMessage = string.Format("Failed to write to {0}, reason\r\n{1}", cacheFileName, ex.Message);
                Trace.TraceError(traceMessage);
            }
        }


        #endregion
    }
}
