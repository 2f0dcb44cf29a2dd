/*
 * Turns a failed HTTP call into an exception that carries the status code, the requested resource
 * and the raw response body. The constructor tries to read the body as JSON through the
 * JSON-to-XML reader and flattens the resulting tree into a ResultsCollection with
 * HttpMethods.ReCur. If that parsing fails, it only logs a trace warning, so building the
 * exception never fails because of a malformed body. Message then shows either the raw body or the
 * flattened name=value pairs.
 */
using System;
using System.Net;
using System.Xml;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace TortaRa.Http
{
    public class RequestException : System.Net.Http.HttpRequestException
    {
        public readonly Uri Resource;
        public readonly HttpStatusCode StatusCode;
        public readonly string ResponseText;
        /// <summary>
        /// Stays null when the body is not valid JSON or yields no root element, and Message relies
        /// on that null to fall back to the raw text.
        /// </summary>
        protected HttpMethods.ResultsCollection returnInformation { get; set; }


        public RequestException(HttpStatusCode responseCode, string responseText, Uri resource)
        {
            StatusCode = responseCode;
            ResponseText = responseText;
            Resource = resource;
            XmlDocument doc = new XmlDocument();
            try
            {
                // The body is encoded as UTF-8 before parsing, and default quotas apply; a null
                // responseText makes GetBytes throw, which the catch below absorbs.
                using (XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(responseText), new XmlDictionaryReaderQuotas()))
                {
                    doc.Load(reader);
                    if (doc.DocumentElement == null) return;

                    returnInformation = new HttpMethods.ResultsCollection();
                    // Fills returnInformation from the whole JSON tree, starting at the root
                    // element.
                    HttpMethods.ReCur(doc.DocumentElement, 0, returnInformation, null);
                }
            }
            catch (Exception ex)
            {
                // Every parsing failure is swallowed here, so returnInformation keeps whatever
                // state it had reached and the caller still gets a usable exception.
                Trace.TraceWarning(
                    string.Format("Failed to construct json error from response, reason: -\r\n{0}\r\n\r\n{1}", 
                                    ex.Message, 
                                    responseText));
            }

        }

        public override string Message
        {
            get
            {
                // With nothing parsed, the full raw response text is appended after the status and
                // resource lines.
                if (returnInformation==null || returnInformation.Count == 0)
                    return string.Format("Http Status Code: {0} ({1})\r\nResource: {2}\r\n{3}", 
                                            ((int)StatusCode), 
                                            StatusCode, 
                                            Resource, 
                                            ResponseText);
                else
                {
                    string message="";
                    if (returnInformation.Count > 0)
                    {
                        // Pairs whose value is blank after trimming are dropped, and each kept
                        // pair becomes one trimmed line, e.g. (" error", " invalid_grant ") gives
                        // "error=invalid_grant".
                        foreach (Tuple<string, string> error in returnInformation.Where(a => a.Item2.Trim() != string.Empty))
                            message += error.Item1.Trim() + "=" + error.Item2.Trim() + Environment.NewLine;
                    }
                    return string.Format("Http Status Code: {0} ({1})\r\nResource: {2}\r\n{3}",
                                            ((int)StatusCode),
                                            StatusCode,
                                            Resource,
                                            message);
                    
                }

            }
        }
        
        public class ErrorDetails
        {
            public ErrorDetails()
            {
                OtherFields = new List<Tuple<string, string>>();
            }
            public string Code { get; set; }
            public string Message { get; set; }
            public List<Tuple<string, string>> OtherFields { get; private set; }

            public override string ToString()
            {
                string details = string.Format("Code: {0}\r\nMessage: {1}", Code, Message);
                // Extra fields follow on their own lines only when present, e.g. one field
                // ("state","x") adds "state: x" below the Code and Message lines.
                if (OtherFields.Count > 0)
                {
                    details += Environment.NewLine;
                    foreach (Tuple<string, string> t in OtherFields)
                        details += string.Format("{0}: {1}\r\n", t.Item1, t.Item2);
                }
                return details;
            }
        }
    }
    public class ValidateAuthorizationCodeRequestException : RequestException
    {
        public ValidateAuthorizationCodeRequestException(HttpStatusCode responseCode, string responseText, Uri resource)
            : base(responseCode, responseText, resource)
        {
        }
    }
}
