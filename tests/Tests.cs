/*
 * Runs TortaRa checks in two kinds, end to end and in this process. Main starts the web server
 * from StandInWebServer.exe, invokes each public static test by reflection in the order written,
 * and counts a test as failed when it throws. Process tests build a request XML with Xml and
 * Write, run TortaRa.exe through Run, which polls xdotool to record window names and click
 * buttons, and then read the ".response" file written beside the request. In-process tests load a
 * request into the static ServerDetails with Load and reach internal members by reflection. Tests
 * share the token file, ServerDetails and the server process, so some rely on earlier ones: the
 * logout test reads the token that the user-access test saved.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using TortaRa.Http;

namespace TortaRa.Tests
{
    /// <summary>
    /// Each public static method is one test, run in the order written: first the jobs, through
    /// TortaRa.exe, TortaRaStub.exe and installutil as their users run them, against the stand-in
    /// server of stubs/, then the rules they rest on, in this process. Dialogs are answered from
    /// outside with xdotool. Run under Mono and Xvfb from the build folder; ends with
    /// "N passed, N failed".
    /// </summary>
    static class Tests
    {
        /// <summary>
        /// The build folder: programs are started from here, and installutil runs with it as its
        /// working directory.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A fresh folder for each run, with a GUID in its name, so files left by another run are
        /// never read back.
        /// </summary>
        static readonly string Work = Path.Combine(Path.GetTempPath(), "TortaRa.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every request that Xml builds names this file in its TokenFile element, so TortaRa.exe
        /// and the in-process Token calls read and write the same file.
        /// </summary>
        static readonly string TokenFile = Path.Combine(Work, "token.dat");
        /// <summary>
        /// An internal type fetched by name from Token's assembly; ReadEncoded and WriteToken call
        /// its two GetValueFrom overloads to decode and encode files.
        /// </summary>
        static readonly Type SharedDll = typeof(Token).Assembly.GetType("TortaRa.Http.SharedDll");
        /// <summary>
        /// Settings.Default of Token's assembly, reached by reflection so that a test can lower
        /// RequestTimeout for calls made in this process.
        /// </summary>
        static readonly SettingsBase HttpSettings = (SettingsBase)typeof(Token).Assembly.GetType("TortaRa.Http.Properties.Settings").GetProperty("Default").GetValue(null);
        /// <summary>
        /// Replaced when the stub test stops the server and starts it again.
        /// </summary>
        static Process server;

        /// <summary>
        /// Single-threaded apartment, because in-process tests open Windows Forms, including one
        /// that holds a WebBrowser control.
        /// </summary>
        [STAThread]
        static int Main(string[] names)
        {
            Directory.CreateDirectory(Work);
            // Port 8917 is the server's default and is the port in the Credentials URL that Xml
            // writes; the two-second sleep is the only wait before the server is used.
            server = Start("StandInWebServer.exe", "");
            Thread.Sleep(2000);
            int passed = 0, failed = 0;
            // Ordering by MetadataToken gives declaration order, since GetMethods promises no
            // order, and later tests depend on state left by earlier ones.
            foreach (MethodInfo test in typeof(Tests).GetMethods(BindingFlags.Public | BindingFlags.Static).OrderBy(m => m.MetadataToken))
            {
                // Names given on the command line select tests, e.g. "InvalidRequestIsDataError"
                // runs that test alone; a selected test may still need state left by a test it
                // skips.
                if (names.Length > 0 && !names.Contains(test.Name))
                    continue;
                try
                {
                    test.Invoke(null, null);
                    passed++;
                    Console.WriteLine("PASS " + test.Name);
                }
                catch (TargetInvocationException ex)
                {
                    failed++;
                    Console.WriteLine("FAIL {0}: {1}", test.Name, ex.InnerException);
                }
            }
            Stop(server);
            Console.WriteLine("{0} passed, {1} failed", passed, failed);
            // Exit code 1 when any test failed.
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// With Open access no Authorization header is sent, and the server echoes the query; the
        /// nested keys carry two tabs because the response file indents each level of the JSON
        /// answer.
        /// </summary>
        public static void GetWithOpenAccessWritesResponse()
        {
            string request = Write("get", Xml("GET", "Open", "<a>1</a><b>x y</b><c>José</c>"));
            Expect(Run("TortaRa.exe", Quote(request)) == 0, "exit code 0");
            // "José" checks that a non-ASCII value arrives unchanged.
            Has(Response(request), "Http Status Code:\t200 (OK)", "X-CorrelationId:\t", "\tmethod:\tGET", "\taccess:\topen", "\t\ta:\t1", "\t\tb:\tx y", "\t\tc:\tJosé");
        }

        public static void PostSendsMainBodyAsJson()
        {
            // The server reports the JSON type of each body property, so this list shows how
            // TortaRa.exe types each element: "012" with its leading zero stays a String, and
            // periodKey 2024 stays a String while taxYear 2024 becomes an Integer, so the element
            // name counts as well as its text.
            string request = Write("post", Xml("POST", "Open", "<qty>12</qty><one>5</one><neg>-3.5</neg><zero>0</zero><frac>0.25</frac><flag>true</flag><code>012</code><periodKey>2024</periodKey><taxYear>2024</taxYear><name>abc</name>"));
            Expect(Run("TortaRa.exe", Quote(request)) == 0, "exit code 0");
            Has(Response(request), "\tmethod:\tPOST", "\t\tqty:\tInteger", "\t\tone:\tInteger", "\t\tneg:\tFloat", "\t\tzero:\tInteger", "\t\tfrac:\tFloat",
                "\t\tflag:\tBoolean", "\t\tcode:\tString", "\t\tperiodKey:\tString", "\t\ttaxYear:\tInteger", "\t\tname:\tString");

            string empty = Write("post-empty", Xml("POST", "Open", ""));
            Expect(Run("TortaRa.exe", Quote(empty)) == 0, "exit code 0 with an empty MainBody");
            // A body sent as a JSON string would be typed "String"; none appearing shows the empty
            // MainBody became an empty object.
            Expect(Response(empty).Contains("\tmethod:\tPOST") && !Response(empty).Contains("String"), "an empty MainBody is sent as {}");
        }

        /// <summary>
        /// The server answers "application" only to a Bearer header that holds the ServerToken from
        /// its configuration.
        /// </summary>
        public static void ApplicationAccessSendsServerToken()
        {
            string request = Write("application", Xml("GET", "Application", ""));
            Expect(Run("TortaRa.exe", Quote(request)) == 0, "exit code 0");
            Has(Response(request), "\taccess:\tapplication");
        }

        public static void UserAccessAuthorizesSavesAndRefreshesToken()
        {
            const string scopes = "<Scope>ledger:read</Scope><Scope>ledger:write</Scope>";
            // Without a token file, GetToken has to run the authorization flow and open
            // frmAuthCodePage.
            File.Delete(TokenFile);
            Load(Xml("GET", "User", "", scopes));
            // Mono's WebBrowser has no engine to follow the sign-in page, so the test signs in as
            // the page would and raises the browser's Navigating event with the redirect it got.
            System.Windows.Forms.Timer signIn = new System.Windows.Forms.Timer { Interval = 200 };
            // This Windows Forms timer ticks on the UI thread, so it keeps polling every 200 ms
            // while GetToken's page runs its message loop, and acts once the page is open.
            signIn.Tick += delegate
            {
                frmAuthCodePage page = Application.OpenForms.OfType<frmAuthCodePage>().FirstOrDefault();
                if (page == null)
                    return;
                signIn.Stop();
                WebBrowser browser = page.Controls.OfType<WebBrowser>().Single();
                // OnNavigating is protected, so it is invoked by reflection with the redirect URL
                // that SignIn got, as if the browser had navigated there.
                typeof(WebBrowser).GetMethod("OnNavigating", BindingFlags.NonPublic | BindingFlags.Instance)
                                  .Invoke(browser, new object[] { new WebBrowserNavigatingEventArgs(SignIn(), string.Empty) });
            };
            signIn.Start();
            Token token = Token.GetToken();
            signIn.Dispose();
            // The raw bytes are checked, so an access token stored as plain text fails.
            Expect(!Encoding.ASCII.GetString(File.ReadAllBytes(TokenFile)).Contains(token.AccessToken), "the token file is encoded");
            Expect(SavedToken().AccessToken == token.AccessToken, "the token file reads back");
            // The two Scope elements are sent joined by a space, and the server grants back the
            // scope it issued the code for.
            Expect(token.Scope == "ledger:read ledger:write", "the token is granted both scopes; scope: " + token.Scope);

            string request = Write("user", Xml("GET", "User", "", scopes));
            Expect(Run("TortaRa.exe", Quote(request)) == 0, "exit code 0 with the saved token");
            Has(Response(request), "\taccess:\tuser");

            // Obtained 3500 s ago with a 3600 s lifetime: inside the 300 s before expiry.
            long aged = (long)(DateTime.UtcNow.AddSeconds(-3500) - new DateTime(1970, 1, 1)).TotalMilliseconds;
            // The decoded JSON holds TokenObtainedUTC as "\/Date(milliseconds)\/"; only the digits
            // are replaced before the file is encoded again.
            WriteToken(TokenFile, Regex.Replace(ReadEncoded(TokenFile), @"Date\(\d+", "Date(" + aged));
            Expect(Run("TortaRa.exe", Quote(request)) == 0, "exit code 0 after the refresh");
            Has(Response(request), "\taccess:\tuser");
            Expect(SavedToken().AccessToken != token.AccessToken, "the refreshed token is saved");
        }

        public static void LogoutRevokesTokensAndRemovesTokenFile()
        {
            // Reads the token that the previous test left in the token file.
            string accessToken = SavedToken().AccessToken;
            string request = Write("logout", Xml("LOGOUT", "Open", ""));
            Expect(Run("TortaRa.exe", Quote(request)) == 0, "exit code 0");
            // The response shows the refresh token sent with hint refresh_token and revoked by the
            // server.
            Has(Response(request), "Http Status Code:\t200 (OK)", "revoked:\ttrue", "token_type_hint:\trefresh_token");
            Expect(!File.Exists(TokenFile), "the token file is removed");
            // ServerDetails still holds the BaseURL loaded in this process by the previous test.
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                // The access token is refused afterwards too, so the logout revoked it as well as
                // the refresh token.
                Expect(client.GetAsync(new Uri(ServerDetails.BaseURL, "items")).Result.StatusCode == HttpStatusCode.Unauthorized, "the access token is revoked");
            }

            // With the token file gone, a second logout ends in an error dialog, closed with OK.
            Run("TortaRa.exe", Quote(request), "OK");
            Has(Response(request), "Status Code: -1 (Unexpected)", "Session most probably has already ended");

            // The server refuses a client it does not know with INVALID_CREDENTIALS.
            Load(Xml("LOGOUT", "Open", ""));
            // The expected text is the default message of UnauthorizedAccessException in this
            // runtime, the exception ExecuteRequest is expected to throw for that answer.
            Throws(() => HttpMethods.ExecuteRequest(ServerDetails.LogoutEndPointUrl, new StringContent("client_id=someone&client_secret=else&token=T")), new UnauthorizedAccessException().Message);
        }

        public static void ServerConfigurationIsReadDecodedAndBackedUp()
        {
            // The backup is expected in Work, the folder holding the request and token files.
            string backup = Path.Combine(Work, "Server Details.bak");
            File.Delete(backup);
            string request = Write("configuration", Xml("GET", "Open", ""));
            Expect(Run("TortaRa.exe", Quote(request)) == 0, "exit code 0");
            byte[] saved = File.ReadAllBytes(backup);
            // The raw bytes must not show the Key=value text, while the decoded text below must.
            Expect(!Encoding.ASCII.GetString(saved).Contains("ClientID="), "the backup is encoded");
            Has(ReadEncoded(backup), "ClientID=", "ServerToken=", "BaseURL=http://127.0.0.1:8917/api/", "LogoutURL=http://127.0.0.1:8917/oauth/revoke");

            // Nothing listens on 8918, so fetching the configuration is refused.
            string down = Write("server-down", Xml("GET", "Open", "").Replace(":8917/", ":8918/"));
            string windows;
            Run("TortaRa.exe", Quote(down), out windows, "OK");
            // The windows show a progress message and three retries before the error dialog, which
            // is closed with OK.
            Has(windows, "Reading server configuration details.....", "Retry 1 of 3", "Retry 2 of 3", "Retry 3 of 3");
            Has(Response(down), "Status Code: -1 (Unexpected)", "Connection refused");

            // A server that never answers, or answers HEAD but never sends the configuration.
            object timeout = HttpSettings["RequestTimeout"];
            HttpSettings["RequestTimeout"] = 1000;
            try
            {
                // False gives a server that never answers; true answers HEAD, as the configuration
                // server does, but never GET, so the timeout is hit at the second step of reading
                // the configuration.
                foreach (bool answerHead in new[] { false, true })
                    Throws(() => Load(Xml("GET", "Open", "").Replace(":8917/", ":" + SilentServer(answerHead) + "/")), new TimeoutException().Message);
            }
            finally
            {
                HttpSettings["RequestTimeout"] = timeout;
            }
        }

        public static void InvalidRequestIsDataError()
        {
            // Cut-off XML fails to parse and gives exit code 13 with the XmlException reported.
            string broken = Write("broken", "<Request><MainBody>");
            Expect(Run("TortaRa.exe", Quote(broken), "OK") == 13, "exit code 13 for XML that is not well-formed");
            Has(Response(broken), "Status Code: 13 (Data Error)", "ErrorDetails: Xml Exception");

            // The Unknown element is well-formed but not allowed by the schema, which gives the
            // same code 13 with the element named.
            string invalid = Write("invalid", Xml("GET", "Open", "", "<Unknown/>"));
            Expect(Run("TortaRa.exe", Quote(invalid), "OK") == 13, "exit code 13 for a schema error");
            Has(Response(invalid), "Status Code: 13 (Data Error)", "Unknown");
        }

        public static void HttpErrorWithJsonWritesItsFields()
        {
            // A fresh lifetime keeps the token from being refreshed, so the access token
            // "not-issued" reaches the server and gets 401 INVALID_TOKEN.
            WriteToken(TokenFile, TokenJson("E1", "U1", "not-issued", 3600, DateTime.UtcNow));
            string request = Write("unauthorized", Xml("GET", "User", ""));
            // Run keeps only the low byte: 401 & 0xFF is 145.
            Expect(Run("TortaRa.exe", Quote(request), "OK") == (401 & 0xFF), "exit code 401");
            // The JSON error body is written one field per line as key=value.
            Has(Response(request), "Http Status Code: 401 (Unauthorized)", "code=INVALID_TOKEN", "message=The Bearer token is not one this server issued");
        }

        public static void HttpErrorWithHtmlShowsThePage()
        {
            // "../nothing" resolved against the BaseURL ".../api/" leaves /api/, so the server
            // answers its HTML 404 page.
            string request = Write("not-found", Xml("GET", "Open", "").Replace("<LocalPath>items", "<LocalPath>../nothing"));
            string windows;
            Expect(Run("TortaRa.exe", Quote(request), out windows, "Close") == (404 & 0xFF), "exit code 404");
            Has(windows, "Please make note of any error information display on this Stand-in Vendor page");
            Has(Response(request), "NotFound(404)");
        }

        public static void ArgumentAndInputFileErrors()
        {
            Expect(Run("TortaRa.exe", "", "OK") == 160, "exit code 160 without an argument");
            Expect(Run("TortaRa.exe", Quote(Path.Combine(Work, "missing.xml")), "OK") == 2, "exit code 2 for a missing input file");
            // A missing input file yields exit code 2 and no response file at all.
            Expect(!File.Exists(Path.Combine(Work, "missing.xml.response")), "no response file");
        }

        public static void CancelledAuthorizationIs1223()
        {
            File.Delete(TokenFile);
            string request = Write("cancelled", Xml("GET", "User", ""));
            string windows;
            // Cancel closes the authorization window and OK the error dialog that follows; 1223 &
            // 0xFF is 199.
            Expect(Run("TortaRa.exe", Quote(request), out windows, "Cancel", "OK") == (1223 & 0xFF), "exit code 1223");
            Has(windows, "Authorization");
            Has(Response(request), "Status Code: 1223", "Authorization Code not obtained, cancelled by user");
        }

        public static void InstallerWritesAndRemovesIniFiles()
        {
            // InstallUtil points userprofile and allusersprofile inside Work, so these are the two
            // ini files the installer writes.
            string user = Path.Combine(Work, "user", "EvviRio", "TortaRa.ini");
            string allUsers = Path.Combine(Work, "all", "EvviRio", "TortaRa.ini");
            // Nothing is installed yet and both folders are absent: there is nothing to delete.
            InstallUtil("/u ");
            InstallUtil("");
            Has(File.ReadAllText(user), "[TortaRa]", "EXE=" + Path.Combine(Bin, "TortaRa.exe"), "TortaRaVersion=");
            Expect(File.ReadAllText(allUsers) == File.ReadAllText(user), "the file is copied for all users");
            InstallUtil("/u ");
            Expect(!File.Exists(user) && !File.Exists(allUsers), "uninstall deletes both files");
        }

        public static void StubReportsFailureInResponseFile()
        {
            // The stub is copied without the server program, so it cannot find the server and
            // reports that in the response file.
            string folder = Path.Combine(Work, "stub");
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "TortaRaStub.exe", "TortaRaStub.exe.config" })
                File.Copy(Path.Combine(Bin, file), Path.Combine(folder, file));
            string request = Write("stub", Xml("GET", "Open", ""));
            string windows;
            Run(Path.Combine(folder, "TortaRaStub.exe"), Quote(request), out windows, "OK");
            Has(windows, "(Unexpected Exception)");
            Has(Response(request), "Status Code: 0x80070002 (Unexpected)", "TortaRaTestStub failed, reason: -", "Could not locate Web Server StandInWebServer.exe");

            // With the server beside it, the stub starts it, stops at Mono's WaitForInputIdle (see
            // README) and closes the server again.
            Stop(server);
            string started = Write("stub-server", Xml("GET", "Open", ""));
            Run(Path.Combine(Bin, "TortaRaStub.exe"), Quote(started), "OK");
            Has(Response(started), "Starting of the Web Sever did not respond in timely manner");
            Thread.Sleep(1000);
            bool closed = false;
            // A refused connection shows that the stub closed the server it started.
            try { new TcpClient("127.0.0.1", 8917).Close(); } catch (SocketException) { closed = true; }
            // The server is started again before the check, so a failed check still leaves it
            // running for later tests.
            server = Start("StandInWebServer.exe", "");
            Thread.Sleep(2000);
            Expect(closed, "the web server is closed");
        }

        public static void ResultsCollectionReplacesAndPrints()
        {
            // The collection's constructor is not public, so NewResults creates it by reflection.
            HttpMethods.ResultsCollection results = NewResults();
            results.Add("a", "1");
            results.Add("\tb", "2");
            results.Add("a", "3");
            results.AddOrReplace("A", "4");
            results.AddOrReplace("a", "5");
            // The expected text shows Add keeping duplicate keys, AddOrReplace matching keys
            // case-sensitively, dropping both "a" entries and appending "a" at the end, and
            // ToString printing "\tb" without its leading tab.
            Expect(results.ToString() == string.Join(Environment.NewLine, "b:\t2", "A:\t4", "a:\t5"), "got " + results);
        }

        public static void ReCurFlattensNestedJson()
        {
            XmlDocument document = new XmlDocument();
            // The JSON-to-XML reader wraps the object in a "root" element and turns each array
            // entry into an "item" element.
            using (XmlDictionaryReader reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(
                       Encoding.ASCII.GetBytes("{\"a\":\"1\",\"b\":{\"c\":2,\"d\":{\"e\":true}},\"f\":[\"x\",\"y\"]}"), new XmlDictionaryReaderQuotas()))
                document.Load(reader);
            HttpMethods.ResultsCollection results = NewResults();
            HttpMethods.ReCur(document.DocumentElement, 0, results);
            string flat = string.Join("|", results.Select(r => r.Item1 + "=" + r.Item2));
            // ReCur writes one tab per depth from the level it is given, and an empty value for
            // elements with children: b is at depth 1, c at 2, e at 3.
            Expect(flat == "root=|\ta=1|\tb=|\t\tc=2|\t\td=|\t\t\te=true|\tf=|\t\titem=x|\t\titem=y", "got " + flat);
        }

        public static void RequestExceptionMessageFromJsonOrText()
        {
            Uri resource = new Uri("http://127.0.0.1/r");
            string json = new RequestException(HttpStatusCode.BadRequest, "{\"code\":\"X1\",\"message\":\"bad\",\"blank\":\" \"}", resource).Message;
            // Each JSON property gives a "name=value" line ended with Environment.NewLine;
            // "blank", whose value is only a space, gives no line, and the header lines end with
            // "\r\n".
            Expect(json == "Http Status Code: 400 (BadRequest)\r\nResource: http://127.0.0.1/r\r\ncode=X1" + Environment.NewLine + "message=bad" + Environment.NewLine, "got " + json);
            string text = new RequestException(HttpStatusCode.BadGateway, "gateway down", resource).Message;
            // A body that is not JSON is appended as it stands.
            Expect(text == "Http Status Code: 502 (BadGateway)\r\nResource: http://127.0.0.1/r\r\ngateway down", "got " + text);
        }

        public static void GetTokenChecksOwnerAndExpiry()
        {
            // The request names TaxEntity E1 and UserID U1, which a saved token must match.
            Load(Xml("GET", "User", ""));
            WriteToken(TokenFile, TokenJson("E2", "U1", "A", 3600, DateTime.UtcNow));
            Throws(() => Token.GetToken(), "token Tax Entity does not match the supplied Tax Entity E1");
            WriteToken(TokenFile, TokenJson("E1", "U2", "A", 3600, DateTime.UtcNow));
            Throws(() => Token.GetToken(), "token User Id does not match the supplied User Id U1");

            // No owner and no lifetime: used as it stands, however old.
            WriteToken(TokenFile, TokenJson("", "", "A0", 0, DateTime.UtcNow.AddDays(-1)));
            // Lifetime 0 means no expiry check, so a day-old token is returned unchanged.
            Expect(Token.GetToken().AccessToken == "A0", "a token without lifetime is kept");
            // 3000 s of 3600: still outside the 300 s before expiry, so not refreshed.
            WriteToken(TokenFile, TokenJson("E1", "U1", "A1", 3600, DateTime.UtcNow.AddSeconds(-3000)));
            Expect(Token.GetToken().AccessToken == "A1", "a token far from expiry is kept");

            File.WriteAllText(TokenFile, "not a token");
            // Token.Load gives null for content it cannot read and deletes the file.
            Expect(SavedToken() == null && !File.Exists(TokenFile), "an unreadable token file is deleted");
        }

        public static void ServerDetailsReadsOptionalAndProxyElements()
        {
            Load(Xml("GET", "Open", ""));
            // Without the optional elements the values are empty strings, an empty list and no
            // proxy.
            Expect(ServerDetails.ContentType == "" && ServerDetails.Scope == "" && ServerDetails.oAuthParams.Count == 0 && ServerDetails.Proxy == null, "defaults");

            Load(Xml("GET", "Open", "", "<Content-Type>text/xml</Content-Type><Scope> read write </Scope><oAuthParams><prompt>login</prompt></oAuthParams>")
                .Replace("<ProxyAddress/><ProxyPort/>", "<ProxyAddress>proxy.invalid</ProxyAddress><ProxyPort>3128</ProxyPort><ProxyUsername>me</ProxyUsername>"));
            // Scope " read write " comes back trimmed.
            Expect(ServerDetails.ContentType == "text/xml" && ServerDetails.Scope == "read write", "content type and scope");
            Expect(ServerDetails.oAuthParams.Single().Equals(Tuple.Create("prompt", "login")), "oAuth parameters");
            NetworkCredential credentials = (NetworkCredential)ServerDetails.Proxy.Credentials;
            // Address and port combine into an http URL; a username without ProxyPassword gives an
            // empty password.
            Expect(ServerDetails.Proxy.Address == new Uri("http://proxy.invalid:3128/") && credentials.UserName == "me" && credentials.Password == "", "proxy with credentials");

            Load(Xml("GET", "Open", "").Replace("<ProxyAddress/><ProxyPort/>", "<ProxyAddress>proxy.invalid</ProxyAddress><ProxyPort>3128</ProxyPort><ProxyUseDefaultCredentials>true</ProxyUseDefaultCredentials>"));
            // ProxyUseDefaultCredentials uses the runtime's default credentials instead of a
            // username.
            Expect(ServerDetails.Proxy.UseDefaultCredentials && ServerDetails.Proxy.Credentials == CredentialCache.DefaultCredentials, "proxy with default credentials");
        }

        /// <summary>
        /// Tests change this request by string Replace on its exact text, such as the port in
        /// Credentials, the LocalPath or the empty proxy elements; "more" is inserted as given just
        /// before the closing tag.
        /// </summary>
        static string Xml(string method, string accessLevel, string mainBody, string more = "")
        {
            return string.Format(
                "<Request><MainBody>{0}</MainBody><ResponseHeaders><X-CorrelationId/></ResponseHeaders><Method>{1}</Method>" +
                "<AccessLevel>{2}</AccessLevel><LocalPath>items</LocalPath><TokenFile>{3}</TokenFile><TaxEntity>E1</TaxEntity>" +
                "<UserID>U1</UserID><Credentials>http://127.0.0.1:8917/config</Credentials><ProxyAddress/><ProxyPort/>{4}</Request>",
                mainBody, method, accessLevel, TokenFile, more);
        }

        /// <summary>
        /// The old response file is deleted, so a response read afterwards was written by this run
        /// of the program.
        /// </summary>
        static string Write(string name, string xml)
        {
            string path = Path.Combine(Work, name + ".xml");
            File.WriteAllText(path, xml);
            File.Delete(path + ".response");
            return path;
        }

        static string Response(string request)
        {
            return File.ReadAllText(request + ".response");
        }

        static string Quote(string path)
        {
            return "\"" + path + "\"";
        }

        // Loads the request into ServerDetails in this process.
        static void Load(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            ServerDetails.LoadFromXmlDocument(document);
        }

        // ServerDetails.TokenFile keeps what it saw of the file when it was made; Refresh updates it.
        static Token SavedToken()
        {
            ServerDetails.TokenFile.Refresh();
            return Token.Load();
        }

        /// <summary>
        /// Passing true lets Activator use the nonpublic constructor.
        /// </summary>
        static HttpMethods.ResultsCollection NewResults()
        {
            return (HttpMethods.ResultsCollection)Activator.CreateInstance(typeof(HttpMethods.ResultsCollection), true);
        }

        /// <summary>
        /// TokenObtainedUTC is written as milliseconds since 1970-01-01 UTC, e.g. one second after
        /// that moment gives "\/Date(1000)\/"; doubled braces are literal braces for string.Format.
        /// </summary>
        static string TokenJson(string taxEntity, string userId, string accessToken, int expiresIn, DateTime obtainedUtc)
        {
            return string.Format("{{\"TaxEntity\":\"{0}\",\"TokenObtainedUTC\":\"\\/Date({4})\\/\",\"UserId\":\"{1}\",\"access_token\":\"{2}\",\"expires_in\":{3},\"refresh_token\":\"R\",\"scope\":\"\",\"token_type\":\"Bearer\"}}",
                                 taxEntity, userId, accessToken, expiresIn, (long)(obtainedUtc - new DateTime(1970, 1, 1)).TotalMilliseconds);
        }

        // Decodes a file written through SharedDll (the token file, "Server Details.bak").
        static string ReadEncoded(string path)
        {
            return (string)SharedDll.GetMethod("GetValueFrom", new[] { typeof(byte[]) }).Invoke(null, new object[] { File.ReadAllBytes(path) });
        }

        /// <summary>
        /// The string overload of GetValueFrom encodes to bytes; the Refresh makes
        /// ServerDetails.TokenFile see the file just written.
        /// </summary>
        static void WriteToken(string path, string json)
        {
            File.WriteAllBytes(path, (byte[])SharedDll.GetMethod("GetValueFrom", new[] { typeof(string) }).Invoke(null, new object[] { json }));
            ServerDetails.TokenFile.Refresh();
        }

        // Signs in at the authorization URL that Token gives the page, as the page would, and
        // returns the redirect.
        static Uri SignIn()
        {
            // Redirects are not followed, so the answer's Location header, the redirect URL with
            // the issued code, is returned.
            using (HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                // The private static method builds the same authorization URL that Token gives the
                // page.
                Uri url = (Uri)typeof(Token).GetMethod("GenerateAuthorizationCodeRequest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                return client.GetAsync(url).Result.Headers.Location;
            }
        }

        static void InstallUtil(string options)
        {
            // installutil.exe is taken from the folder of the running runtime's core library.
            string installUtil = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "installutil.exe");
            // Mono's installutil reads a leading '/' as an option, so the path is relative.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", Quote(installUtil) + " " + options + "TortaRa.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Bin };
            // These environment variables redirect the profile folders, so the installer writes
            // its ini files inside Work.
            startInfo.EnvironmentVariables["userprofile"] = Path.Combine(Work, "user");
            startInfo.EnvironmentVariables["allusersprofile"] = Path.Combine(Work, "all");
            using (Process process = Process.Start(startInfo))
            {
                process.StandardOutput.ReadToEnd();
                // Mono's installutil reports an installer's exception on stderr and still exits 0.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Output on stderr fails the call even when the exit code is 0.
                Expect(process.ExitCode == 0 && errors == "", "installutil " + options + "exit code " + process.ExitCode + " " + errors);
            }
        }

        // A server on this machine that takes connections and never answers, or answers only HEAD;
        // returns its port.
        static int SilentServer(bool answerHead)
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n");
            // Each connection is read on its own background thread until the client closes it;
            // background threads do not keep this process alive.
            new Thread(() =>
            {
                while (true)
                {
                    NetworkStream stream = listener.AcceptTcpClient().GetStream();
                    new Thread(() =>
                    {
                        byte[] buffer = new byte[4096];
                        for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0; )
                            if (answerHead && Encoding.ASCII.GetString(buffer, 0, read).StartsWith("HEAD"))
                                stream.Write(ok, 0, ok.Length);
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static Process Start(string program, string arguments)
        {
            // Programs run under mono; standard output is redirected and drained with an empty
            // handler so a full pipe cannot block the child.
            Process process = Process.Start(new ProcessStartInfo("mono", Quote(Path.Combine(Bin, program)) + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += delegate { };
            process.BeginOutputReadLine();
            return process;
        }

        static void Stop(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            // Waiting makes sure the process has ended before the caller goes on, e.g. before its
            // port is used again.
            process.WaitForExit();
        }

        static int Run(string program, string arguments, params string[] buttons)
        {
            string windows;
            return Run(program, arguments, out windows, buttons);
        }

        /// <summary>
        /// Runs a program to its end, clicking each named button whenever one shows, and returns
        /// the low byte of its exit code (all that Linux keeps) with the names of the windows seen.
        /// </summary>
        static int Run(string program, string arguments, out string windows, params string[] buttons)
        {
            StringBuilder seen = new StringBuilder();
            // A program still running after two minutes is killed and fails the test with the
            // window names seen so far.
            DateTime deadline = DateTime.Now.AddMinutes(2);
            using (Process process = Start(program, arguments))
            {
                while (!process.WaitForExit(300))
                {
                    if (DateTime.Now > deadline)
                    {
                        process.Kill();
                        throw new TimeoutException(program + " did not end; windows seen:\n" + seen);
                    }
                    // Every visible window name is appended on each 300 ms poll, so a name can
                    // appear several times.
                    seen.Append(Xdotool("search --onlyvisible --name . getwindowname %@"));
                    foreach (string button in buttons)
                        Xdotool("search --onlyvisible --name \"^" + button + "$\" mousemove --window %1 10 10 click 1");
                }
                windows = seen.ToString();
                return process.ExitCode & 0xFF;
            }
        }

        static string Xdotool(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static void Expect(bool condition, string what)
        {
            if (!condition)
                throw new Exception("expected " + what);
        }

        /// <summary>
        /// Fails on the first part missing from the text and shows the whole text in the message.
        /// </summary>
        static void Has(string text, params string[] parts)
        {
            foreach (string part in parts)
                Expect(text.Contains(part), string.Format("'{0}' in:\n{1}", part, text));
        }

        /// <summary>
        /// Passes only when the action throws with exactly this message; no exception is a failure
        /// too.
        /// </summary>
        static void Throws(Action action, string message)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Expect(ex.Message == message, string.Format("'{0}', got '{1}'", message, ex.Message));
                return;
            }
            throw new Exception("expected an exception: " + message);
        }
    }
}
