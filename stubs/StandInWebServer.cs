/*
 * Stand-in for "Portable Asp.Net Web Server.exe", which TortaRaStub starts, and for the vendor's
 * service that TortaRa.exe talks to. It is not the vendor's server: one HttpListener on 127.0.0.1
 * that answers from its own state and from the request it got.
 *   /config           the server configuration (the request's Credentials): HEAD 200, GET the
 *                     Key=value lines that ServerDetails parses, encoded with the transform of
 *                     TortaRa.Shared.c
 *   /api/...          BaseURL: GET and POST answered as JSON built from the query or body; an
 *                     Authorization header must carry the ServerToken or an issued access token
 *   /oauth/authorize  plain sign-in stand-in: redirects to the redirect URL with a fresh code
 *   /oauth/redirect   AuthorizationCodeRedirectURL
 *   /oauth/token      a code or refresh token it issued -> a new token; 400 otherwise
 *   /oauth/revoke     LogoutURL: revokes the token it is given, for this server's client only
 * Usage: mono StandInWebServer.exe [port]   (default port 8917)
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInWebServer
{
    static class Program
    {
        const byte TransformKey = 0x5A;
        const int TokenLifetimeSeconds = 3600;

        static readonly string ClientId = Guid.NewGuid().ToString("N");
        static readonly string ClientSecret = Guid.NewGuid().ToString("N");
        static readonly string ServerToken = Guid.NewGuid().ToString("N");
        // Issued codes and refresh tokens, each with the scope it was granted for.
        static readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
        static readonly Dictionary<string, string> RefreshTokens = new Dictionary<string, string>();
        static readonly HashSet<string> AccessTokens = new HashSet<string>();
        static string root;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8917;
            root = string.Format("http://127.0.0.1:{0}/", port);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Send(context.Response, 500, "text/plain", ex.Message);
                }
            }
        }

        static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            NameValueCollection form = HttpUtility.ParseQueryString(body);
            NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
            response.AddHeader("X-CorrelationId", Guid.NewGuid().ToString());

            if (path == "/config")
                SendConfiguration(request, response);
            else if (path.StartsWith("/api/"))
                SendApiAnswer(request, response, path, body, query);
            else if (path == "/oauth/authorize" && query["client_id"] == ClientId && query["response_type"] == "code" && query["redirect_uri"] != null)
            {
                string code = Issue(Codes, query["scope"]);
                response.Redirect(query["redirect_uri"] + "?code=" + code);
                response.Close();
            }
            else if (path == "/oauth/redirect")
                Send(response, 200, "text/html", "<html><head><title>Authorized</title></head><body>The authorization is complete.</body></html>");
            else if (path == "/oauth/token" && request.HttpMethod == "POST")
                SendToken(response, form);
            else if (path == "/oauth/revoke" && request.HttpMethod == "POST" && (form["client_id"] != ClientId || form["client_secret"] != ClientSecret))
                SendJson(response, 401, new JObject { ["code"] = "INVALID_CREDENTIALS", ["message"] = "The client is not one this server knows" });
            else if (path == "/oauth/revoke" && request.HttpMethod == "POST")
            {
                bool revoked = AccessTokens.Remove(form["token"] ?? "") | RefreshTokens.Remove(form["token"] ?? "");
                SendJson(response, 200, new JObject { ["revoked"] = revoked, ["token_type_hint"] = form["token_type_hint"] });
            }
            else if (path.StartsWith("/oauth/"))
                SendJson(response, 400, new JObject { ["code"] = "INVALID_REQUEST", ["message"] = "The request is not one this server accepts" });
            else
                Send(response, 404, "text/html", string.Format("<html><head><title>Not Found</title></head><body><h1>Not Found</h1><p>There is nothing at {0}.</p></body></html>", HttpUtility.HtmlEncode(path)));
        }

        static void SendConfiguration(HttpListenerRequest request, HttpListenerResponse response)
        {
            string details = string.Join("\r\n",
                "ClientID=" + ClientId,
                "ClientSecret=" + ClientSecret,
                "ServerToken=" + ServerToken,
                "BaseURL=" + root + "api/",
                "AuthorizeURL=" + root + "oauth/authorize",
                "TokenURL=" + root + "oauth/token",
                "AuthorizationCodeRedirectURL=" + root + "oauth/redirect",
                "VendorName=Stand-in Vendor",
                "LogoutURL=" + root + "oauth/revoke");
            byte[] bytes = Encoding.ASCII.GetBytes(details);
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] ^= TransformKey;

            response.StatusCode = 200;
            response.ContentType = "application/octet-stream";
            if (request.HttpMethod != "HEAD")
                response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static void SendApiAnswer(HttpListenerRequest request, HttpListenerResponse response, string path, string body, NameValueCollection query)
        {
            string authorization = request.Headers["Authorization"];
            string access = authorization == null ? "open"
                          : authorization == "Bearer " + ServerToken ? "application"
                          : authorization.StartsWith("Bearer ") && AccessTokens.Contains(authorization.Substring(7)) ? "user"
                          : null;
            if (access == null)
            {
                SendJson(response, 401, new JObject { ["code"] = "INVALID_TOKEN", ["message"] = "The Bearer token is not one this server issued" });
                return;
            }

            JObject answer = new JObject { ["method"] = request.HttpMethod, ["path"] = path, ["access"] = access };
            if (request.HttpMethod == "GET")
            {
                JObject parameters = new JObject();
                foreach (string key in query.AllKeys)
                    parameters[key] = query[key];
                answer["query"] = parameters;
            }
            else
            {
                // The JSON type of each value shows how it was sent, quoted or not.
                JToken sent = JToken.Parse(body);
                answer["body"] = sent;
                answer["types"] = sent is JObject ? new JObject(((JObject)sent).Properties().Select(p => new JProperty(p.Name, p.Value.Type.ToString()))) : (JToken)sent.Type.ToString();
            }
            SendJson(response, 200, answer);
        }

        static void SendToken(HttpListenerResponse response, NameValueCollection form)
        {
            string scope = null;
            bool granted = form["client_id"] == ClientId && form["client_secret"] == ClientSecret
                && (form["grant_type"] == "authorization_code" && Redeem(Codes, form["code"], out scope)
                    || form["grant_type"] == "refresh_token" && Redeem(RefreshTokens, form["refresh_token"], out scope));
            if (!granted)
            {
                SendJson(response, 400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "The code or refresh token was not issued by this server" });
                return;
            }

            string accessToken = Guid.NewGuid().ToString("N");
            AccessTokens.Add(accessToken);
            SendJson(response, 200, new JObject
            {
                ["access_token"] = accessToken,
                ["refresh_token"] = Issue(RefreshTokens, scope),
                ["expires_in"] = TokenLifetimeSeconds,
                ["scope"] = scope,
                ["token_type"] = "Bearer"
            });
        }

        static string Issue(Dictionary<string, string> issued, string scope)
        {
            string value = Guid.NewGuid().ToString("N");
            issued[value] = scope ?? string.Empty;
            return value;
        }

        // A code or refresh token is good for one exchange only.
        static bool Redeem(Dictionary<string, string> issued, string value, out string scope)
        {
            return issued.TryGetValue(value ?? string.Empty, out scope) && issued.Remove(value);
        }

        static void SendJson(HttpListenerResponse response, int status, JObject json)
        {
            Send(response, status, "application/json", json.ToString(Formatting.None));
        }

        static void Send(HttpListenerResponse response, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
