/*
 * Runs one HTTP request described by an XML file named in the only argument and writes the results
 * to that path plus ".response". The static constructor sets the working directory, the trace log
 * and the TLS level. Main then allows a single instance, starts a debugger check and calls
 * ExecuteRequest. ExecuteRequest validates the XML against Request.xsd, loads ServerDetails and
 * sends a GET, POST or LOGOUT through HttpMethods. Failures are traced, shown to the user, written
 * to the response file when it is open, and mapped to the exit code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using TortaRa.Http;
using System.Net.Http;
using System.Net.Http.Headers;
using HttpMethods = TortaRa.Http.HttpMethods;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace TortaRa
{
    class Program
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays owned for the whole run; ownership ends
        /// when the process exits.
        /// </summary>
        static Mutex Running; 
        static System.Threading.Timer DebuggerCheck;

        /// <summary>
        /// Runs before Main, so even a second instance that exits at the mutex check still writes
        /// its banner to the log.
        /// </summary>
        static Program()
        {
            // Relative paths used later, such as Request.xsd in ExecuteRequest, then resolve
            // against the executable's folder rather than the caller's directory.
            Environment.CurrentDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;
            
            string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            TextWriterTraceListener traceListener = new TextWriterTraceListener(Path.Combine(commonApplicationData, "EvviRio", "TortaRa.log"));
            // AutoFlush writes each entry at once, so the log stays complete even when the process
            // is killed.
            Trace.AutoFlush = true;
            Trace.Listeners.Add(traceListener);

            Trace.TraceInformation("**********************");
            Trace.TraceInformation("*   TortaRa invoked    *");
            Trace.TraceInformation("**********************");
            Trace.TraceInformation(DateTime.Now.ToString());
            
            Trace.TraceInformation("Current Security Protocol is " + ServicePointManager.SecurityProtocol);
            // gets the value from the config file or default setting
            SecurityProtocolType protocol = (SecurityProtocolType)Settings.Default.TlsVersion;

            // The comparison uses the enum's underlying integer values, so the setting is applied
            // only when the current value is numerically lower.
            if(ServicePointManager.SecurityProtocol < protocol)
            {
                Trace.TraceInformation("Setting Security Protocol to " + protocol);
                ServicePointManager.SecurityProtocol = protocol;
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // The out flag is true only for the process that created the mutex. Any other instance
            // releases its handle and returns -1 before touching the input file.
            Running = new Mutex(true, "E89A5AB8-D270-4C2B-BD56-B9846D2C34FD", out bool isOnlyInstance);
            if (!isOnlyInstance)
            {
                Running.Dispose();
                return -1;
            }

            AddGlobalExceptionHandlers();

            // The timer callback logs an error and kills the process as soon as a debugger is
            // found. The response file is then left as it stands and Main never returns a value.
            TimerCallback debuggerAttachedCallback = (state) =>
            {
                if (Debugger.IsAttached)
                {
                    Trace.TraceError("Debugger attached in release");
                    Process.GetCurrentProcess().Kill();
                }
            };
            // The first check runs 1 ms after start and then every 30 ms. The static field keeps the
            // timer from being collected while the request runs.
            DebuggerCheck = new System.Threading.Timer(debuggerAttachedCallback, null, 1, 30);

            // Stays null until the input file is found. Argument and missing-file errors fall to
            // the general catch, which checks for null before writing.
            StreamWriter responseStream = null;
            // The general catch reports whatever value is set when the throw happens: 160 for a
            // wrong argument count, 2 for a missing file, and -1 for any other unexpected
            // exception.
            int returnValue = -1; // Indicate that it is still running

            try
            {
                if (args.Length != 1)
                {
                    returnValue = 160;
                    throw new ArgumentException(string.Format("Number of arguments supplied {0}, expecting 1 Usage: - <Input File Full Path>", args.Length));
                }

                FileInfo inputFile = new FileInfo(args[0]);
                if (!inputFile.Exists)
                {
                    returnValue = 2;
                    throw new FileNotFoundException(string.Format("Could not locate input file, '{0}'", inputFile.FullName));
                }

                // For an input of C:\in\req.xml this writes C:\in\req.xml.response, overwriting
                // any earlier one. AutoFlush makes each error line reach the disk as it is
                // written.
                responseStream = new StreamWriter(inputFile.FullName + ".response")
                {
                    AutoFlush = true
                };
                // Schema, XML, request and authorization failures raised inside this call are
                // sorted out by the catch blocks below.
                HttpMethods.ResultsCollection results = ExecuteRequest(inputFile);
                string responseText = results.ToString();
                responseStream.Write(responseText);
                responseStream.Close();

                returnValue = 0; // OK
            }
            catch (RequestException ex)
            {
                Trace.TraceError(ex.Message);

                // The test is made on the message text, but the page shown is the exception's
                // ResponseText.
                if (ex.Message.Contains("<html") && ex.Message.Contains("</html>"))
                {
                    using (Form1 frm = new Form1())
                    {
                        frm.wbResponse.DocumentText = ex.ResponseText;
                        // ShowDialog blocks until Close is pressed, so the title read afterwards
                        // is the one the page set.
                        frm.ShowDialog();

                        // Writes the status code followed by its integer value in parentheses.
                        responseStream.WriteLine(string.Format("{0}({1})", ex.StatusCode, (int)ex.StatusCode));
                        responseStream.WriteLine(frm.wbResponse.DocumentTitle);
                    }
                }
                else
                {
                    MessageBox.Show(ex.Message, "Request Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    responseStream.Write(ex.Message);
                }

                // The process exit code is the status code's integer value.
                returnValue = (int)ex.StatusCode;
            }
            catch (XmlSchemaException ex)
            {
                // The first schema validation error rethrown by ExecuteRequest lands here;
                // malformed XML from XmlDocument.Load lands in the next catch. Both report code
                // 13.
                Trace.TraceError(ex.Message);
                MessageBox.Show(ex.Message, "Xml Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);

                returnValue = 13;
                // Writes, for example, "Status Code: 13 (Data Error)".
                responseStream.WriteLine("Status Code: {0} (Data Error)", returnValue);
                responseStream.WriteLine("ErrorDetails: Xml Exception");
                responseStream.WriteLine("Description: " + ex.Message);
            }
            catch (XmlException ex)
            {
                Trace.TraceError(ex.Message);
                MessageBox.Show(ex.Message, "Xml Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);

                returnValue = 13;
                responseStream.WriteLine("Status Code: {0} (Data Error)", returnValue);
                responseStream.WriteLine("ErrorDetails: Xml Exception");
                responseStream.WriteLine("Description: " + ex.Message);
            }
            catch (AuthorizationProcessException ex)
            {
                Trace.TraceError(ex.Message);
                MessageBox.Show(ex.Message, "Authorization Process Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);

                // For an authorization failure, only the Description line depends on the
                // exception; the code and the other lines are fixed.
                returnValue = 1223;
                responseStream.WriteLine("Status Code: {0} The operation was cancelled by the user)", returnValue);
                responseStream.WriteLine("ErrorDetails: Authorization Process Exception");
                responseStream.WriteLine("Description: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Walks the inner-exception chain from the outermost exception inward. Each
                // exception is logged with its type and stack trace and adds one line to the
                // message. For example, a wrapper around an IOException gives two lines, the
                // wrapper's first.
                string messageText = String.Empty;
                while (ex != null)
                {
                    // TargetSite can be null, for example for an inner exception that was never
                    // thrown; the source method is then left out.
                    if (ex.TargetSite != null)
                    {
                        Trace.TraceError("Exception Type {0}, {1}\r\nAt {2}:{3}\r\n{4}\r\n------------------------------------------------\r\n", ex.GetType().Name, ex.Message, ex.TargetSite.DeclaringType, ex.TargetSite.Name, ex.StackTrace);
                        messageText += string.Format("{0} in {1}:{2}\r\n", ex.Message, ex.TargetSite.DeclaringType, ex.TargetSite.Name);
                    }
                    else
                    {
                        Trace.TraceError("Exception Type {0}, {1}\r\n{2}\r\n------------------------------------------------\r\n", ex.GetType().Name, ex.Message, ex.StackTrace);
                        messageText += string.Format("{0}\r\n", ex.Message);
                    }
                    ex = ex.InnerException;
                }

                Trace.TraceError(messageText);
                MessageBox.Show(messageText, "(Unexpected Exception)", MessageBoxButtons.OK, MessageBoxIcon.Error);

                if (responseStream != null)
                {
                    responseStream.WriteLine("Status Code: {0} (Unexpected)", returnValue);
                    responseStream.WriteLine("ErrorDetails: Unexpected Exception");
                    responseStream.WriteLine("Description: " + messageText);
                }
            }

            Trace.TraceInformation("TortaRa Exiting, return value is {0}", returnValue);
            Trace.TraceInformation(DateTime.Now.ToString());
            return returnValue;
        }

        /// <summary>
        /// Routes UI-thread exceptions, including those from Form1's message loop, and exceptions
        /// from any other thread, such as the timer callback, to ProcessUnhandledException. The
        /// mode must be set before any window is created, which is why this runs early in Main.
        /// </summary>
        private static void AddGlobalExceptionHandlers()
        {
            Application.ThreadException += (a,e) => { ProcessUnhandledException(e.Exception); };
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += (a,e) => { ProcessUnhandledException(e.ExceptionObject as Exception); };
        }

        /// <summary>
        /// Joins the messages of the whole chain, separated by blank lines, then shows, logs and
        /// flushes them before killing the process. No catch in Main runs after this, and no
        /// response lines are written.
        /// </summary>
        private static void ProcessUnhandledException(Exception exception)
        {
            string messageText = string.Empty;
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                messageText += ex.Message + "\r\n\r\n";
            }

            string message = string.Format("Unexpected error in {0}::{1}\r\n{2}", exception.TargetSite.DeclaringType, exception.TargetSite.Name, messageText);
            MessageBox.Show(message, "Unexpected Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Trace.TraceError(message);
            Trace.Flush();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Loads and validates the request file, fills the static ServerDetails from it, then
        /// builds and sends the request for the method named there, returning HttpMethods' results.
        /// </summary>
        private static HttpMethods.ResultsCollection ExecuteRequest(FileInfo inputFile)
        {
            XmlDocument document = new XmlDocument();
            document.Load(inputFile.FullName);
          
            List<Exception> validationErrors = new List<Exception>();

            // Passing a handler stops Validate from throwing at the first problem. Errors are
            // collected here and warnings are dropped.
            ValidationEventHandler eventHandler = delegate (object sender, ValidationEventArgs e)
            {
                if (e.Severity == XmlSeverityType.Error)
                {
                    validationErrors.Add(e.Exception);
                }
            };

            document.Schemas.Add(string.Empty, "Request.xsd");
            document.Validate(eventHandler);

            if (validationErrors.Count > 0)
            {
                // This is an XmlSchemaException, so Main reports it with code 13.
                throw validationErrors[0];
            }

            // Must run before the switch, which reads the method, URLs and credentials loaded
            // here.
            ServerDetails.LoadFromXmlDocument(document);

            switch (ServerDetails.Method.Method)
            {
                case "GET":
                    // Each child of the root's MainBody becomes name=escaped text followed by &.
                    // For example, <Id>7</Id><Q>a b</Q> builds ?Id=7&Q=a%20b&.
                    StringBuilder paramsStringBuilder = new StringBuilder("?");

                    foreach (XmlElement mainBodyNode in document.SelectNodes("*/MainBody/*"))
                    {
                        paramsStringBuilder.AppendFormat("{0}={1}&", mainBodyNode.Name, Uri.EscapeDataString(mainBodyNode.InnerText));
                    }

                    // Drops the trailing &, or the lone ? when MainBody has no children, so a
                    // request without parameters has no query string.
                    paramsStringBuilder.Remove(paramsStringBuilder.Length - 1, 1);

                    // LocalPath is resolved against BaseURL by the usual relative-URI rules, so a
                    // LocalPath starting with / replaces the base path.
                    Uri getUri = new Uri(ServerDetails.BaseURL, ServerDetails.LocalPath + paramsStringBuilder.ToString());
                    return HttpMethods.ExecuteRequest(getUri, null);
                case "POST":
                    // The third argument omits the MainBody wrapper, so its children become the
                    // top-level JSON properties.
                    string requestParameters = JsonConvert.SerializeXmlNode(document.SelectSingleNode("*/MainBody"), Newtonsoft.Json.Formatting.Indented, true);
                    
                    // An empty MainBody serializes to a quoted empty string, which is replaced by
                    // an empty JSON object.
                    if (requestParameters == "\"\"")
                    {
                        requestParameters = "{}";
                    }
                    else
                    {
                        // Each match is replaced by its first capture group. With the default
                        // pattern, quoted numbers and true/false lose their quotes, so "12"
                        // becomes 12, except for a value that follows "periodKey".
                        requestParameters = Regex.Replace(requestParameters, Settings.Default.JsonRegEx, "$1");
                    }

                    StringContent postParamsContent = new StringContent(requestParameters);
                    postParamsContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    return HttpMethods.ExecuteRequest(new Uri(ServerDetails.BaseURL, ServerDetails.LocalPath), postParamsContent);

                case "LOGOUT":
                    // A null result means no token file exists, which is reported as a session
                    // that has most likely already ended.
                    Token token = Token.Load();

                    if (token == null)
                    {
                        throw new FileNotFoundException(string.Format("Token file '{0}' could not be found. Session most probably has already ended.", ServerDetails.TokenFile.FullName), ServerDetails.TokenFile.FullName);
                    }

                    // Form-encoded revocation request carrying the client credentials and the
                    // access token, each escaped, with a fixed type hint.
                    string requestText = string.Format("client_id={0}&client_secret={1}&token={2}&token_type_hint={3}", Uri.EscapeDataString(ServerDetails.ClientId), Uri.EscapeDataString(ServerDetails.ClientSecret), Uri.EscapeDataString(token.AccessToken), "access_token");
                    StringContent tokenContent = new StringContent(requestText);
                    tokenContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                    HttpMethods.ResultsCollection results = HttpMethods.ExecuteRequest(ServerDetails.LogoutEndPointUrl, tokenContent);

                    if (token.RefreshToken != null)
                    {
                        requestText = string.Format("client_id={0}&client_secret={1}&token={2}&token_type_hint={3}", Uri.EscapeDataString(ServerDetails.ClientId), Uri.EscapeDataString(ServerDetails.ClientSecret), Uri.EscapeDataString(token.RefreshToken), "refresh_token");
                        tokenContent = new StringContent(requestText);
                        tokenContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                        // The refresh token's response replaces the access token's, so only the
                        // last response is returned.
                        results = HttpMethods.ExecuteRequest(ServerDetails.LogoutEndPointUrl, tokenContent);
                    }

                    // Every revocation sent succeeded (a failed one throws), so the session's token file goes too.
                    Token.DeleteTokenFile();
                    return results;

            }
            // Reached for any method name other than GET, POST or LOGOUT.
            return null;
        }
    }
}
