/*
 * Sends HTTP requests to a configured server and turns each response into an ordered list of
 * name/value rows. ExecuteRequest and ExecuteRequestLogout build every attempt with
 * CreateHttpRequest, which sets the method, the configured headers and a bearer token chosen by
 * AccessLevel. They poll the send while refreshing a waiting form, then pass the response to
 * ValidateResponse, which reads the body through GetResponseText and raises on a non-success
 * status. The status row, selected headers and the JSON body flattened by ReCur are collected in a
 * ResultsCollection. Settings and ServerDetails are static state read again on each attempt, and
 * failed attempts are retried after a pause unless the exception type is one passed straight to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace TortaRa.Http
{
    public static class HttpMethods
    {
        /// <summary>
        /// Waits up to ReadRequestStringTimeout for the body, and throws TimeoutException if it is
        /// not done by then.
        /// </summary>
        public static string GetResponseText(HttpResponseMessage response)
        {
            // Wait takes milliseconds, returns false when the time runs out, and throws
            // AggregateException if the read faulted, so Result is reached only after a finished,
            // successful read.
            Task<string> readTask = response.Content.ReadAsStringAsync();
            if (!readTask.Wait(Properties.Settings.Default.ReadRequestStringTimeout))
                throw new TimeoutException();
            return readTask.Result;
        }

        /// <summary>
        /// Rows keep insertion order and a key may appear many times; ReCur relies on this to emit
        /// repeated names such as array items.
        /// </summary>
        public class ResultsCollection : List<Tuple<string, string>>
        {
            internal ResultsCollection() { }
            public void AddOrReplace(string key, string value)
            {
                // Keys match case-sensitively, and the new row goes to the end, so replacing "a"
                // in [a, b] gives [b, a].
                RemoveAll(tup => tup.Item1 == key);
                Add(new Tuple<string, string>(key, value));
            }
            public void Add(string key, string value)
            {
                Add(new Tuple<string, string>(key, value));
            }

            /// <summary>
            /// The left operand is changed in place and returned, so no new collection is made.
            /// </summary>
            public static ResultsCollection operator +(ResultsCollection source, List<Tuple<string, string>> input)
            {
                foreach (Tuple<string, string> i in input)
                    source.Add(i);
                return source;
            }

            public override string ToString()
            {
                StringBuilder res = new StringBuilder(1000);
                foreach (var obj in this)
                {
                    // Each row becomes "key:", a tab, and the value, with rows separated by
                    // Environment.NewLine.
                    res.AppendFormat("{0}:\t{1}", obj.Item1, obj.Item2);
                    res.AppendLine();
                }
                // Trim removes the final line break, but also strips leading tabs from the first
                // key and trailing whitespace from the last value.
                return res.ToString().Trim();
            }
        }

        /// <summary>
        /// CreateHttpRequest uses this value: Open adds no Authorization header, Application sends
        /// ServerDetails.ServerToken, and User sends the access token from Token.GetToken().
        /// </summary>
        public enum AccessLevel
        {
            Open,
            Application,
            User
        }
        /// <summary>
        /// Returns the rows of the first attempt that succeeds, and blocks the calling thread until
        /// then.
        /// </summary>
        public static ResultsCollection ExecuteRequest(Uri requestUri, HttpContent content)
        {
            int retryCount = 0;
            // The body is read once, and each attempt sends a fresh copy of it, because the client
            // disposes the content that it has sent.
            byte[] contentBytes = content == null ? null : content.ReadAsByteArrayAsync().Result;

            HttpRequestMessage request = null;

            using (frmWaitingForServer frmServerRequest = new frmWaitingForServer(3, "I am requesting the service from " + ServerDetails.VendorName))
            {
                frmServerRequest.Show();

                while (true)
                {
                    // A fresh collection per attempt means rows from a failed attempt never reach
                    // the caller.
                    ResultsCollection returnInformation = new ResultsCollection();

                    try
                    {
                        // Each attempt builds its own client and handler with the configured
                        // proxy, and disposes both when the attempt ends.
                        using (HttpClient httpClient = new HttpClient(new HttpClientHandler() { Proxy = ServerDetails.Proxy }))
                        {
                            request = CreateHttpRequest(requestUri);
                            if (content != null)
                            {
                                request.Content = new ByteArrayContent(contentBytes);
                                request.Content.Headers.ContentType = content.Headers.ContentType;
                            }

                            System.Diagnostics.Trace.TraceInformation("Executing Http {0} request to {1}", request.Method, request.RequestUri.Host);
                       
                            Task<HttpResponseMessage> taskResponse = httpClient.SendAsync(request);
                            // The deadline starts after SendAsync is called, and the loop wakes
                            // every 100 ms so Refresh can repaint the form while this thread is
                            // blocked.
                            DateTime timeout = DateTime.Now.AddMilliseconds(Properties.Settings.Default.RequestTimeout);
                            while (!taskResponse.IsCompleted)
                            {
                                if (DateTime.Now > timeout)
                                {
                                    System.Diagnostics.Trace.TraceWarning("Http {0} request to {1} has timed out", request.Method, request.RequestUri.Host);
                                    throw new TimeoutException();
                                }

                                taskResponse.Wait(100);

                                frmServerRequest.Refresh();
                            }

                            // A send still running at the deadline throws TimeoutException above,
                            // and a fault arrives here as an AggregateException; both are caught
                            // below and retried.
                            HttpResponseMessage response = taskResponse.Result;

                            // On a non-success status this throws before any row is added, so the
                            // status and header rows exist only for successful responses.
                            string responseText = ValidateResponse(response);

                            // The first row reads, for example, "200 (OK)", giving the numeric
                            // code followed by the enum name.
                            returnInformation.AddOrReplace("Http Status Code", string.Format("{0} ({1})", (int)response.StatusCode, response.StatusCode));
                            // This emits one row for each value of each response header whose name
                            // matches a configured name, ignoring case. Content headers such as
                            // Content-Type sit in response.Content.Headers, so they are not
                            // searched.
                            var responseHeaders = 
                                from header in response.Headers
                                from value in header.Value
                                from requiredHeader in ServerDetails.ResponseHeaders
                                where System.String.Compare(requiredHeader, header.Key, true) == 0
                                select new
                                    {
                                        Key = header.Key, 
                                        Value = value
                                    };
                            foreach (var header in responseHeaders.ToArray())
                            {
                                returnInformation.Add(header.Key,header.Value);
                            }
                          
                            // The catch also covers ReCur, so when the body is not JSON, the
                            // status and header rows are still returned.
                            try
                            {
                                XmlDocument responseDocument = new XmlDocument();
                                // The body goes to the JSON reader as UTF-8 bytes.
                                using (XmlDictionaryReader jsonReader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(responseText), new XmlDictionaryReaderQuotas()))
                                {
                                    responseDocument.Load(jsonReader);
                                    ReCur(responseDocument.DocumentElement, 0, returnInformation);
                                }
                            }
                            catch (Exception)
                            {
                                System.Diagnostics.Trace.TraceWarning("Non JSON response returned");
                            }
                        }
                        return returnInformation;
                    }
                    catch (Token.TokenException)
                    {
                        // Token, request and authorization-process failures are rethrown at once
                        // and are never retried.
                        throw;
                    }
                    catch (RequestException)
                    {
                        throw;
                    }
                    catch (AuthorizationProcessException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Failures 1 to 3 pause and loop again, and failure 4 makes retryCount 4
                        // and is rethrown, so there are at most four attempts.
                        retryCount++;
                        frmServerRequest.SetRetry(retryCount);

                        // The loop walks to the innermost exception only for the logged message;
                        // the throw below rethrows the exception that was caught.
                        for (; ex.InnerException != null; ex = ex.InnerException) ;

                        if (retryCount > 3)
                        {

                            // The log uses ServerDetails.Method, so a LOGOUT call is logged as
                            // LOGOUT even though POST was sent.
                            System.Diagnostics.Trace.TraceError("Execute {0} Request error {1}\r\nRetry count excessed while trying to execute request at the {2}", ServerDetails.Method.Method, ex.Message, ServerDetails.VendorName);
                            throw;
                        }
                        System.Diagnostics.Trace.TraceWarning("ReadFromServer error {0}\r\nRetry count is {1}", ex.Message, retryCount);
                        // Sleep blocks the thread, so the form is not repainted during the pause.
                        System.Threading.Thread.Sleep(3000);
                    }
                }
            }
        }

        /// <summary>
        /// Works like ExecuteRequest, with the same retry rules. In place of the configured
        /// response headers, it records only the X-CorrelationId header.
        /// </summary>
        public static ResultsCollection ExecuteRequestLogout(Uri requestUri, HttpContent content)
        {
            int retryCount = 0;
            // The body is read once here for the same reason as in ExecuteRequest: each attempt
            // needs a fresh copy.
            byte[] contentBytes = content == null ? null : content.ReadAsByteArrayAsync().Result;

            using (frmWaitingForServer frmServerRequest = new frmWaitingForServer(3, "I am requesting the service from " + ServerDetails.VendorName))
            {
                frmServerRequest.Show();

                while (true)
                {
                    ResultsCollection returnInformation = new ResultsCollection();

                    try
                    {
                        using (HttpClient httpClient = new HttpClient(new HttpClientHandler() { Proxy = ServerDetails.Proxy }))
                        {
                            
                            HttpRequestMessage request = CreateHttpRequest(requestUri);
                            if (content != null)
                            {
                                request.Content = new ByteArrayContent(contentBytes);
                                request.Content.Headers.ContentType = content.Headers.ContentType;
                            }

                            System.Diagnostics.Trace.TraceInformation("Executing Http {0} request to {1}", request.Method, request.RequestUri.Host);

                            Task<HttpResponseMessage> taskResponse = httpClient.SendAsync(request);
                            DateTime timeout = DateTime.Now.AddMilliseconds(Properties.Settings.Default.RequestTimeout);
                            while (!taskResponse.IsCompleted)
                            {
                                if (DateTime.Now > timeout)
                                {
                                    System.Diagnostics.Trace.TraceWarning("Http {0} request to {1} has timed out", request.Method, request.RequestUri.Host);
                                    throw new TimeoutException();
                                }

                                taskResponse.Wait(100);

                                frmServerRequest.Refresh();
                            }

                            HttpResponseMessage response = taskResponse.Result;

                            string responseText = ValidateResponse(response);

                            returnInformation.AddOrReplace("Http Status Code", string.Format("{0} ({1})", (int)response.StatusCode, response.StatusCode));

                            IEnumerable<string> correlationIdValues;
                            string correlationId = ""; 
                            // Only the first value of the header is kept. If the header is absent,
                            // no row is added.
                            if (response.Headers.TryGetValues("X-CorrelationId", out correlationIdValues))
                            {
                                correlationId = correlationIdValues.FirstOrDefault();
                                returnInformation.AddOrReplace("X-CorrelationId", correlationId);
                                System.Diagnostics.Trace.TraceInformation("{0}: {1}", "Correlation ID", correlationId);
                            }
                            
                            try
                            {
                                XmlDocument responseDocument = new XmlDocument();
                                using (XmlDictionaryReader jsonReader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(responseText), new XmlDictionaryReaderQuotas()))
                                {
                                    responseDocument.Load(jsonReader);
                                    ReCur(responseDocument.DocumentElement, 0, returnInformation);
                                }
                            }
                            catch (Exception)
                            {
                                System.Diagnostics.Trace.TraceWarning("Non JSON response returned");
                            }
                        }
                        return returnInformation;
                    }
                    catch (Token.TokenException)
                    {
                        throw;
                    }
                    catch (RequestException)
                    {
                        throw;
                    }
                    catch (AuthorizationProcessException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        retryCount++;
                        frmServerRequest.SetRetry(retryCount);

                        for (; ex.InnerException != null; ex = ex.InnerException) ;

                        if (retryCount > 3)
                        {

                            System.Diagnostics.Trace.TraceError("Execute {0} Request error {1}\r\nRetry count excessed while trying to execute request at the {2}", ServerDetails.Method.Method, ex.Message, ServerDetails.VendorName);
                            throw;
                        }
                        System.Diagnostics.Trace.TraceWarning("ReadFromServer error {0}\r\nRetry count is {1}", ex.Message, retryCount);
                        System.Threading.Thread.Sleep(3000);
                    }
                }
            }
        }


        /// <summary>
        /// Flattens the XML that JsonReaderWriterFactory builds from JSON into tab-indented rows,
        /// skipping attributes such as type. For {"a":"x","b":{"c":1}} the rows are root "", a "x"
        /// at one tab, b "" at one tab, and c "1" at two tabs.
        /// </summary>
        public static void ReCur(XmlElement xmlElement, int indent, ResultsCollection returnInformation, XmlElement lastParent = null)
        {
            if (xmlElement == null)
                return;

            foreach (XmlNode xmlChildNode in xmlElement.ChildNodes)
            {
                // A text node takes its element's name through ParentNode, so a leaf's value is
                // listed under the leaf's own name.
                if (xmlChildNode.ChildNodes.Count == 0 && xmlChildNode.NodeType != XmlNodeType.Element)
                    returnInformation.Add(new string('\t', indent) + xmlChildNode.ParentNode.Name, xmlChildNode.InnerText);
                else
                {
                    // An element gets a heading row once, before its first element child.
                    // lastParent is passed by value, so a value set in a deeper call does not
                    // reach back up.
                    if (lastParent != xmlElement)
                    {
                        returnInformation.Add(new string('\t', indent) + xmlChildNode.ParentNode.Name, string.Empty);
                        lastParent = xmlElement;
                    }

                    // An empty element (an empty string, object or array) is a row of its own.
                    if (xmlChildNode.ChildNodes.Count == 0)
                        returnInformation.Add(new string('\t', indent + 1) + xmlChildNode.Name, string.Empty);
                    else
                        ReCur((XmlElement)xmlChildNode, indent + 1, returnInformation, lastParent);
                }
            }
        }

        private static HttpRequestMessage CreateHttpRequest(Uri requestUri)
        {
            // A configured LOGOUT method is sent on the wire as POST, and every other method is
            // sent unchanged.
            HttpRequestMessage request = new HttpRequestMessage(ServerDetails.Method.ToString() == "LOGOUT" ? HttpMethod.Post : ServerDetails.Method, requestUri);
            foreach (Tuple<string, string> header in ServerDetails.RequestHeaders)
            {
                // Headers.Add validates each name, so a content header such as Content-Type in
                // this list throws. That exception is then handled by the caller's generic retry
                // path.
                request.Headers.Add(header.Item1, header.Item2);
            }
            if(ServerDetails.AccessLevel == AccessLevel.User)
            {
                // The token is fetched on every attempt, and a TokenException from it reaches the
                // caller without retry.
                Token token = Token.GetToken();
                request.Headers.Add("Authorization", "Bearer " + token.AccessToken);
            }
            else if (ServerDetails.AccessLevel == AccessLevel.Application)
            {
                request.Headers.Add("Authorization", "Bearer " + ServerDetails.ServerToken);
            }

            return request;
        }

        private static string ValidateResponse(HttpResponseMessage response)
        {
            // The body is read before the status is checked, so error bodies are available for the
            // exception.
            string returnVal = GetResponseText(response);
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    using (XmlDictionaryReader jsonReader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(returnVal), new XmlDictionaryReaderQuotas()))
                    {
                        XmlDocument responseDocument = new XmlDocument();
                        responseDocument.Load(jsonReader);

                        // The JSON reader names the top element "root", so this finds a top-level
                        // "code" field.
                        XmlNode code = responseDocument.SelectSingleNode("root/code");

                        if (code != null && code.InnerText == "INVALID_CREDENTIALS")
                            throw new UnauthorizedAccessException();
                    }
                    // This RequestException, and any parse failure of a non-JSON error body, fall
                    // to the bare catch below, which throws a RequestException carrying the same
                    // status, body and URI.
                    throw new RequestException(response.StatusCode, returnVal, response.RequestMessage.RequestUri);
                }
                catch (UnauthorizedAccessException)
                {
                    throw;
                }
                catch
                {
                    throw new RequestException(response.StatusCode, returnVal, response.RequestMessage.RequestUri);
                }
            }
            return returnVal;
        }
    }
}
