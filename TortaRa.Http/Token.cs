/*
 * Manages an OAuth 2.0 access token for a remote service: it reads a stored token from
 * ServerDetails.TokenFile, gets a new one through an authorization-code dialog when none is
 * stored, and refreshes it shortly before it expires. GetToken is the entry point: it calls Load,
 * falls back to GetTokenFromAuthorization, checks that the token belongs to the configured tax
 * entity and user, and calls TokenRefresh once the expiry window has passed. Both the code
 * exchange and the refresh send a form-encoded POST through ExecuteTokenRequest, which retries,
 * deserializes the JSON reply and saves it. On disk the token is JSON passed through
 * SharedDll.GetValueFrom, and content that cannot be read back is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Text;
using System.Windows.Forms;

namespace TortaRa.Http
{
    /// <summary>
    /// The same data contract is used to read the token endpoint's reply and to write and read the
    /// stored file, so the member names below must match the endpoint's JSON field names.
    /// </summary>
    [DataContractAttribute]
    public class Token
    {
        /// <summary>
        /// Instances here come only from DataContractJsonSerializer, which does not run
        /// constructors; the protected constructor stops other code from building a token by hand.
        /// </summary>
        protected Token() { }

        /// <summary>
        /// No Name is given, so the JSON key is UserId. If a reply lacks it, it stays null until
        /// ExecuteTokenRequest sets it from ServerDetails, and GetToken later compares it with
        /// ServerDetails.UserId.
        /// </summary>
        [DataMemberAttribute]
        public string UserId { get; set; }

        [DataMemberAttribute]
        public string TaxEntity { get; set; }

        /// <summary>
        /// The setter is protected, yet the serializer still fills it from the JSON.
        /// </summary>
        [DataMemberAttribute(Name = "access_token")]
        public string AccessToken
        {
            get;
            protected set;
        }
        [DataMemberAttribute(Name = "refresh_token")]
        public string RefreshToken
        {
            get;
            protected set;
        }
        /// <summary>
        /// Lifetime in seconds as sent by the server; GetToken only checks for expiry when this is
        /// above zero.
        /// </summary>
        [DataMemberAttribute(Name = "expires_in")]
        public int ExpiresIn
        {
            get;
            protected set;
        }

        [DataMemberAttribute(Name = "scope")]
        public string Scope
        {
            get;
            protected set;
        }
        [DataMemberAttribute(Name = "token_type")]
        public string TokenType
        {
            get;
            protected set;
        }
        /// <summary>
        /// IsRequired = false lets deserialization succeed without this field. ExecuteTokenRequest
        /// stamps it with UtcNow, and a stored token that lacks it gets DateTime.MinValue, so
        /// GetToken treats that token as due for refresh.
        /// </summary>
        [DataMemberAttribute(IsRequired = false)]
        public DateTime TokenObtainedUTC
        {
            get;
            protected set;
        }
        /// <summary>
        /// Load the token file from the file system
        /// </summary>
        /// <returns></returns>
        public static Token Load()
        {
            // Load current token
            Trace.TraceInformation("Checking for existing Token file, {0}", ServerDetails.TokenFile);
            // A missing file gives null. A file that cannot be opened throws FileLoadException
            // from ReadTokenFile. Content that cannot be turned back into a token is deleted and
            // also gives null, so GetToken then starts a fresh authorization.
            if (ServerDetails.TokenFile.Exists)
            {
                Trace.TraceInformation("Token file found");
                byte[] buff = ReadTokenFile();
                return DecryptTokenDetails(buff);
            }
            else
                Trace.TraceInformation("Token file *NOT* found");

            return null;
        }
        /// <summary>
        /// Decrypt the token details from the file
        /// </summary>
        /// <param name="buff"></param>
        /// <returns></returns>
        private static Token DecryptTokenDetails(byte[] buff)
        {
            // The stream holds the JSON text that GetValueFrom returns so that the serializer can
            // read it.
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    // obtain the encrypted token json
                    string secString = SharedDll.GetValueFrom(buff);

                    // Create a memory stream to decrepted token json
                    // ready to descrilise
                    ms.Write(Encoding.ASCII.GetBytes(secString), 0, secString.Length);
                    // Rewind so that ReadObject starts at the first byte and not at the end where
                    // the write left the position.
                    ms.Position = 0;

                    // descrilise the json then read the resultant object
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(Token));
                    Token ret = (Token)dataContractJsonSerializer.ReadObject(ms);

                    Trace.TraceInformation("Current token details are {0}", ret);

                    return ret;
                }
                catch (Exception ex)
                {
                    // Any exception inside the try lands here, whether from GetValueFrom or from
                    // the serializer. Deleting the file means the next Load reports no token
                    // instead of failing again on the same bytes.
                    Trace.TraceError("Token file corrupted\r\n{0}", ex.Message);
                    // For whatever reason, failed, delete the file;
                    Trace.TraceInformation("Attempting to delete corrupted Token file\r\n{0}", ex.Message);
                    ServerDetails.TokenFile.Delete();

                    return null;
                }
            }
        }
        /// <summary>
        /// Read the Token File
        /// </summary>
        /// <returns></returns>
        private static byte[] ReadTokenFile()
        {
            // The buffer is sized from FileInfo.Length so that a single Read is asked for the
            // whole file; a zero-length file gives an empty buffer.
            byte[] buff = new byte[ServerDetails.TokenFile.Length];

            // Open the file, read the entire thing
            try
            {
                using (FileStream fs = ServerDetails.TokenFile.OpenRead())
                {
                    fs.Read(buff, 0, buff.Length);
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Failed to open token file, reason {0}", ex.Message);
                Trace.TraceError(msg);
                // The original exception is kept as the inner one. Load does not catch this, so it
                // reaches the caller of GetToken.
                throw new FileLoadException(msg, ex);
            }

            return buff;
        }
        /// <summary>
        /// Save the token details to the filesystem
        /// </summary>
        private void Save()
        {
            // Called only from ExecuteTokenRequest after a successful reply, so every token
            // obtained or refreshed replaces the stored one.
            Trace.TraceInformation("Saving token file to {0}", ServerDetails.TokenFile.FullName);
            try
            {
                // Ensure that the Token directory is there
                ServerDetails.TokenFile.Directory.Create();

                // Create the secure token
                using (FileStream fs = ServerDetails.TokenFile.Open(FileMode.Create, FileAccess.Write))
                {
                    // Serilaise the key and create a temporary stream
                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(Token));
                    // The token is serialized into memory first because GetValueFrom takes the
                    // whole JSON as a string, not a stream.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Serilaise the key into the memory stream,
                        // then encrypt it and save it to the file
                        dataContractJsonSerializer.WriteObject(ms, this);
                        // Rewind before copying out; msPacket is sized from ms.Length, so it
                        // receives the complete JSON.
                        ms.Position = 0;

                        byte[] msPacket = new byte[ms.Length];
                        ms.Read(msPacket, 0, msPacket.Length);

                        // Encrypt it and send it to the stream
                        byte[] encryptedMs = SharedDll.GetValueFrom(Encoding.ASCII.GetString(msPacket));
                        fs.Write(encryptedMs, 0, encryptedMs.Length);
                    }
                }

                Trace.TraceInformation("Token file saved");
            }
            catch (Exception ex)
            {
                string msg = string.Format("Failed to save token file, {0}, reason:-\r\n\"{1}", ServerDetails.TokenFile.FullName, ex.Message);
                Trace.TraceError(msg);
                // Only the message is kept, and the caught exception is not attached as inner.
                // Because Save runs inside the try in ExecuteTokenRequest, a save failure counts
                // as a failed attempt and the request is sent again.
                throw new IOException(msg);
            }
        }
        /// <summary>
        /// Execute the post and verify succesful
        /// </summary>
        /// <param name="postData"></param>
        /// <returns></returns>
        private static Token ExecuteTokenRequest(string postData)
        {
            // Counts failed attempts. The fourth failure rethrows, so at most four requests are
            // sent, with a 3000 ms pause after each of the first three failures.
            int retryCount = 0;

            // Each pass creates a new wait window and HttpClient. The loop ends only by returning
            // a token or rethrowing.
            while (true)
                using (frmWaitingForServer waitWindow = new frmWaitingForServer(3, "I am requesting the service from " + ServerDetails.VendorName))
                {
                    waitWindow.Show();

                    try
                    {
                        using (HttpClient hc = new HttpClient(new HttpClientHandler() { Proxy = ServerDetails.Proxy }))
                        {
                            HttpRequestMessage tokenRequestMessage = new HttpRequestMessage(HttpMethod.Post, ServerDetails.TokenEndPoint);
                            StringContent content = new StringContent(postData);
                            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                            tokenRequestMessage.Content = content;
                            var httpResponseAsync = hc.SendAsync(tokenRequestMessage);

                            // RequestTimeout is read as milliseconds. The send is polled every 100
                            // ms instead of with one blocking Wait so the wait window can repaint
                            // between polls; with a setting of 30000 that is about 300 polls
                            // before TimeoutException.
                            DateTime timeout = DateTime.Now.AddMilliseconds(Properties.Settings.Default.RequestTimeout);
                            while (!httpResponseAsync.IsCompleted)
                            {
                                if (DateTime.Now > timeout)
                                {
                                    Trace.TraceWarning("Http {0} request to {1} has timed out", tokenRequestMessage.Method, tokenRequestMessage.RequestUri.Host);
                                    throw new TimeoutException();
                                }

                                httpResponseAsync.Wait(100);

                                waitWindow.Refresh();
                            }

                            // Get the response back to the client
                            var httpResponse = httpResponseAsync.Result;

                            // Check for errors
                            // ask for the string, even with an unhandled error, there should be some json
                            var responseStringAsync = httpResponse.Content.ReadAsStringAsync();
                            // The body is read even for error codes so that RequestException can
                            // carry the server's text. This read has its own limit,
                            // ReadRequestStringTimeout.
                            if (!responseStringAsync.Wait(Properties.Settings.Default.ReadRequestStringTimeout)) // doc ex can take more that 5 seconds to read
                                throw new TimeoutException();
                            var responseString = responseStringAsync.Result;

                            if (httpResponse.IsSuccessStatusCode)
                            {
                                using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(responseString)))
                                {
                                    DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(Token));
                                    // ReadObject fills only the fields present in the reply. The
                                    // timestamp, tax entity and user id are set afterwards so that
                                    // GetToken can check them on a later load, and then Save
                                    // writes the completed token.
                                    Token ret = (Token)dataContractJsonSerializer.ReadObject(stream);

                                    // set the time for which the token was obtained
                                    ret.TokenObtainedUTC = DateTime.UtcNow;
                                    ret.TaxEntity = ServerDetails.TaxEntity;
                                    ret.UserId = ServerDetails.UserId;

                                    // Save the fucker
                                    ret.Save();

                                    return ret;
                                }
                            }
                            else
                            {
                                // Any non-success code becomes a RequestException holding the
                                // status, body and URI. The catch below retries it like any other
                                // error, so a 400 reply to a refresh is sent four times before
                                // GetToken sees it.
                                throw new RequestException(httpResponse.StatusCode,
                                                           responseString,
                                                           httpResponse.RequestMessage.RequestUri);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        retryCount++;
                        waitWindow.SetRetry(retryCount);

                        // Walks to the innermost exception only to get a useful message for the
                        // traces; the bare throw below still rethrows the exception that was
                        // originally caught.
                        for (; ex.InnerException != null; ex = ex.InnerException) ;

                        if (retryCount > 3)
                        {
                            Trace.TraceError("Execute Get Token Request error {0}\r\nRetry count excessed while trying to execute request at the {1}", ex.Message, ServerDetails.VendorName);
                            throw;
                        }

                        Trace.TraceWarning("ReadFromServer error {0}\r\nRetry count is {1}", ex.Message, retryCount);
                        // The sleep blocks the calling thread, and the wait window is disposed
                        // when this pass ends.
                        Thread.Sleep(3000);
                    }
                }
        }
        private static Token ExchangeAuthCodeForToken(string authorizationCode)
        {
            // The code, client id and secret are escaped before substitution, while the redirect
            // URL is appended as ServerDetails supplies it.
            string postData = "grant_type=authorization_code&code=[CODE]&client_id=[CLIENT_ID]&client_secret=[CLIENT_SECRET]&redirect_uri=" + ServerDetails.AuthorizationCodeRedirectURL;
            postData = postData.Replace("[CODE]", Uri.EscapeDataString(authorizationCode))
                               .Replace("[CLIENT_ID]", Uri.EscapeDataString(ServerDetails.ClientId))
                               .Replace("[CLIENT_SECRET]", Uri.EscapeDataString(ServerDetails.ClientSecret));

            Trace.TraceInformation("Exchanging authorization code for a token");

            return ExecuteTokenRequest(postData);
        }
        /// <summary>
        /// This method is used to obtain an use defined token from a previously acquired authorization
        /// </summary>
        /// <returns></returns>
        private static Token GetTokenFromAuthorization()
        {
            // The order is: build the URL, probe it, let the user sign in through the dialog, then
            // exchange the returned code for a token.
            Uri authReq = GenerateAuthorizationCodeRequest();
            Trace.TraceInformation("Authorization Code Request Uri is '{0}'", authReq);

            // Probing the URL first means that an endpoint that cannot be reached, or that rejects
            // the request, throws before the dialog opens.
            ValidateAuthorizationCodeRequest(authReq);

            using (frmAuthCodePage frm = new frmAuthCodePage(authReq))
            {
                var dlgRes = frm.ShowDialog();
                // Any result other than OK, such as closing the dialog, ends the flow with
                // AuthorizationProcessException, and no token request is sent.
                if (dlgRes != DialogResult.OK)
                {
                    string message = "Authorization Code not obtained, cancelled by user";
                    Trace.TraceWarning(message);
                    throw new AuthorizationProcessException(message);
                }

                Trace.TraceInformation("Authorization Code obtained");

                // AuthorizationCode is read while the form is still inside its using block, before
                // it is disposed.
                return ExchangeAuthCodeForToken(frm.AuthorizationCode);
            }
        }
        /// <summary>
        /// Validate that the request will work
        /// </summary>
        /// <param name="authReq"></param>
        private static void ValidateAuthorizationCodeRequest(Uri authReq)
        {
            // A single GET with no retry and no wait window. It uses the same RequestTimeout and
            // ReadRequestStringTimeout limits as ExecuteTokenRequest and blocks the calling
            // thread.
            using (HttpClient hc = new HttpClient(new HttpClientHandler(){Proxy = ServerDetails.Proxy}))
            {
                HttpRequestMessage authRequestMessage = new HttpRequestMessage(HttpMethod.Get, authReq.AbsoluteUri);
                var httpResponseAsync = hc.SendAsync(authRequestMessage);
                if (!httpResponseAsync.Wait(Properties.Settings.Default.RequestTimeout))
                    throw new TimeoutException();

                var httpResponse = httpResponseAsync.Result;

                // Check for errors
                // ask for the string, even with an unhandled error, there should be some json
                var responseStringAsync = httpResponse.Content.ReadAsStringAsync();
                if (!responseStringAsync.Wait(Properties.Settings.Default.ReadRequestStringTimeout))
                    throw new TimeoutException();
                var responseString = responseStringAsync.Result;

                // make sure the request worked
                if (!httpResponse.IsSuccessStatusCode)
                {
                    throw new ValidateAuthorizationCodeRequestException(httpResponse.StatusCode,
                                               responseString,
                                               httpResponse.RequestMessage.RequestUri);
                }
            }
        }
        /// <summary>
        /// Get a uri for reqesting a user authorization code
        /// </summary>
        /// <returns></returns>
        private static Uri GenerateAuthorizationCodeRequest()
        {
            // The bracketed placeholders are filled in by the Replace chain below after the extra
            // parameters have been appended.
            string getAuthorizationString = "[URL]?client_id=[CLIENT_ID]&redirect_uri=[REDIRECT_URL]&scope=[SCOPES]&response_type=code";

            // Add Optional Authorization parameter
            foreach (var param in ServerDetails.oAuthParams)
            {
                // Each parameter name is added as it is, and only the value is escaped; a pair
                // ("prompt", "login") adds "&prompt=login" after response_type=code.
                getAuthorizationString += "&" + param.Item1 + "=" + Uri.EscapeDataString(param.Item2);
            }

            // The client id and scope are inserted unescaped, while the redirect URL is trimmed
            // and escaped. The Uri constructor throws UriFormatException if the final string is
            // not a valid absolute URI.
            return new Uri(
                getAuthorizationString.Replace("[URL]", ServerDetails.AuthorizationEndPoint.ToString())
                                      .Replace("[CLIENT_ID]", ServerDetails.ClientId)
                                      .Replace("[REDIRECT_URL]", Uri.EscapeDataString(ServerDetails.AuthorizationCodeRedirectURL.ToString().Trim()))
                                      .Replace("[SCOPES]", ServerDetails.Scope.Trim()));
        }
        #region public methods

        /// <summary>
        /// Thrown by GetToken when a loaded token belongs to a different tax entity or user than
        /// ServerDetails.
        /// </summary>
        public class TokenException : Exception
        {
            /// <summary>
            /// protected internal, so only this assembly or derived types can create one.
            /// </summary>
            protected internal TokenException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Delete the Token File
        /// </summary>
        /// <returns></returns>
        public static bool DeleteTokenFile()
        {
            // if the token file exists, get rid of it
            if (ServerDetails.TokenFile.Exists)
            {
                // Returns true only when a file existed and was deleted; the next GetToken then
                // has to authorize again.
                ServerDetails.TokenFile.Delete();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Refresh the access token
        /// </summary>
        /// <returns></returns>
        public static Token TokenRefresh(Token currentToken)
        {
            // The redirect URI here is fixed rather than taken from ServerDetails. The refresh
            // token, client id and secret are escaped, and a null RefreshToken makes
            // Uri.EscapeDataString throw ArgumentNullException.
            string postData = "grant_type=refresh_token&refresh_token=[REFRESH_TOKEN]&client_id=[CLIENT_ID]&client_secret=[CLIENT_SECRET]&redirect_uri=urn:ietf:wg:oauth:2.0:oob&";
            postData = postData.Replace("[REFRESH_TOKEN]", Uri.EscapeDataString(currentToken.RefreshToken))
                               .Replace("[CLIENT_ID]", Uri.EscapeDataString(ServerDetails.ClientId))
                               .Replace("[CLIENT_SECRET]", Uri.EscapeDataString(ServerDetails.ClientSecret));

            Trace.TraceInformation("Exchanging refresh token for a new token");

            // On success, ExecuteTokenRequest has already saved the new token over the old file.
            return ExecuteTokenRequest(postData);
        }
        /// <summary>
        /// Get a token, either from an existing one or from
        /// an autheriztion
        /// </summary>
        /// <returns></returns>
        public static Token GetToken()
        {
            // See if there is an existing Token
            Token currentToken = Load();

            // GetTokenFromAuthorization either returns a token or throws, so currentToken is
            // non-null after this.
            if (currentToken == null)
                // got to get a new Token
                currentToken = GetTokenFromAuthorization();

            string message;

            // An empty or missing TaxEntity skips the check. This lets a token without identity
            // fields through, while a token stamped for another entity is rejected.
            if (!string.IsNullOrEmpty(currentToken.TaxEntity) && currentToken.TaxEntity != ServerDetails.TaxEntity)
            {
                message = string.Format("token Tax Entity does not match the supplied Tax Entity {0}", ServerDetails.TaxEntity);
                throw new TokenException(message);
            }

            if (!string.IsNullOrEmpty(currentToken.UserId) && currentToken.UserId != ServerDetails.UserId)
            {
                message = string.Format("token User Id does not match the supplied User Id {0}", ServerDetails.UserId);
                throw new TokenException(message);
            }

            // A refresh happens once TokenObtainedUTC plus ExpiresIn minus
            // RefreshPriorToTokenExpires seconds is in the past. For example, with 3600 and 300 it
            // happens 3300 seconds after the token was obtained; a token with ExpiresIn of zero or
            // less is never refreshed.
            if (currentToken.ExpiresIn > 0)
            {
                // Has the time passed since the current token was obtained,
                // more than the expired time
                if (currentToken.TokenObtainedUTC.AddSeconds(currentToken.ExpiresIn - Properties.Settings.Default.RefreshPriorToTokenExpires) < DateTime.UtcNow)
                {
                    Trace.TraceInformation("Refreshing Token using the refresh Token");

                    try
                    {
                        return TokenRefresh(currentToken);
                    }
                    catch (RequestException ex)
                    {
                        // Only RequestException is handled. Timeouts and other errors from
                        // TokenRefresh propagate unchanged.
                        string msg = string.Format("Server returned status code {0}({1})", ex.StatusCode, (int)ex.StatusCode);

                        // if a refresh is not possible then there is nothing we can do other than reauthorize
                        if (ex.StatusCode == HttpStatusCode.BadRequest)
                        {
                            // Only a 400 reply offers re-authorization; any other status code, or
                            // a No answer, rethrows the RequestException.
                            msg += "\r\n\r\n Do you wish to Re-Authorize?";

                            // A Yes answer returns a freshly authorized token without running the
                            // identity checks above again.
                            if (MessageBox.Show(msg, "error", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                            {
                                return GetTokenFromAuthorization();
                            }
                            else
                                throw;
                        }
                        else
                            throw;
                    }
                }
            }

            // Reached when the token is not yet due for refresh or carries no positive lifetime;
            // it is returned exactly as loaded or authorized.
            return currentToken;
        }
    }
    #endregion
}
