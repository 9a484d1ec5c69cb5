// STAND-IN: the proxy's sign-in service, which is not rebuilt here. This small message handler,
// built into TcpWebProxy_Server, plays its part: it answers the password grant at {endpoint}Token,
// keeps the tokens it issued in memory, and turns a known bearer token into a signed-in caller.
// Started with a user and password it accepts only those; started without, it accepts every caller.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

using Newtonsoft.Json.Linq;

namespace TcpWebProxy_Server
{
    public class TokenSignInHandler : DelegatingHandler
    {
        protected string m_User;
        protected string m_Password;
        /// <summary>
        /// Issued token to the user name it was issued to.
        /// </summary>
        protected ConcurrentDictionary<string, string> m_Tokens = new ConcurrentDictionary<string, string>();

        public TokenSignInHandler(string user, string password)
        {
            m_User = user;
            m_Password = password;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Post && request.RequestUri.AbsolutePath.EndsWith("/Token", StringComparison.OrdinalIgnoreCase))
                return await IssueTokenAsync(request);

            var authorization = request.Headers.Authorization;
            string user;
            if (authorization != null && "Bearer".Equals(authorization.Scheme, StringComparison.OrdinalIgnoreCase) &&
                authorization.Parameter != null && m_Tokens.TryGetValue(authorization.Parameter, out user))
            {
                var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user) }, "Bearer");
                request.GetRequestContext().Principal = new ClaimsPrincipal(identity);
            }
            return await base.SendAsync(request, cancellationToken);
        }

        protected async Task<HttpResponseMessage> IssueTokenAsync(HttpRequestMessage request)
        {
            var form = await request.Content.ReadAsFormDataAsync();
            string user = form["UserName"] ?? "";
            if (form["grant_type"] != "password" || (m_User != null && (user != m_User || form["Password"] != m_Password)))
                return JsonResponse(HttpStatusCode.BadRequest, new JObject(new JProperty("error", "invalid_grant")));

            string token = Guid.NewGuid().ToString("N");
            m_Tokens[token] = user;
            return JsonResponse(HttpStatusCode.OK, new JObject(
                new JProperty("access_token", token),
                new JProperty("token_type", "bearer"),
                new JProperty("userName", user)));
        }

        protected static HttpResponseMessage JsonResponse(HttpStatusCode status, JObject body)
        {
            return new HttpResponseMessage(status)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            };
        }
    }
}
