// Stands in for an OpenID Connect identity provider (a sign-in service): implicit flow with form post.
using System;
using System.Collections.Specialized;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Web;
using Microsoft.IdentityModel.Tokens;

namespace IdentityProvider
{
    /// <summary>
    /// mono IdentityProvider.exe &lt;url prefix&gt; &lt;client secret&gt;: GET {prefix}authorize shows a form
    /// for the claims to issue; its submit posts a signed id_token and an access token to the
    /// redirect URI.
    /// </summary>
    public static class Program
    {
        private static readonly string[] m_Hidden = { "client_id", "redirect_uri", "state", "nonce" };
        private static readonly string[] m_Claims = { "sub", "email", "name", "given_name", "family_name", "phone_number", "roles" };

        public static void Main(string[] args)
        {
            var prefix = args[0];
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Identity provider at " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                var values = context.Request.QueryString;
                string page;
                if (context.Request.Url.AbsolutePath != new Uri(prefix).AbsolutePath + "authorize")
                {
                    context.Response.StatusCode = 404;
                    page = "Not found";
                }
                else if (context.Request.HttpMethod == "POST")
                {
                    values = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
                    page = PostBack(values, prefix.TrimEnd('/'), args[1]);
                }
                else
                {
                    // An OpenID Connect provider authenticates the user before it issues tokens,
                    // but this stub asks for no credentials and signs whatever claims are typed
                    // into the form.
                    page = "<form method=\"post\"><h1>Sign in</h1>" +
                        string.Concat(m_Hidden.Select(n => Input(n, values[n], "hidden"))) +
                        string.Concat(m_Claims.Select(n => "<p><label>" + n + " " + Input(n, "", "text") + "</label></p>")) +
                        "<p><button type=\"submit\">Sign in</button></p></form>";
                }

                var body = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><body>" + page + "</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// A page that posts the tokens and the state to the redirect URI as soon as it loads.
        /// </summary>
        private static string PostBack(NameValueCollection values, string issuer, string secret)
        {
            var claims = m_Claims.Where(n => n != "roles" && !string.IsNullOrEmpty(values[n])).Select(n => new Claim(n, values[n]))
                .Concat((values["roles"] ?? "").Split(',').Select(r => r.Trim()).Where(r => r.Length > 0).Select(r => new Claim("roles", r)))
                .Concat(new[] { new Claim("nonce", values["nonce"] ?? "") });
            // The token carries no at_hash claim, although OpenID Connect requires one in an
            // id_token issued together with an access token in the implicit flow.
            var idToken = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(issuer, values["client_id"], claims,
                DateTime.UtcNow, DateTime.UtcNow.AddHours(1),
                new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), SecurityAlgorithms.HmacSha256)));

            return "<form method=\"post\" action=\"" + WebUtility.HtmlEncode(values["redirect_uri"]) + "\">" +
                Input("id_token", idToken, "hidden") +
                Input("access_token", Guid.NewGuid().ToString("N"), "hidden") +
                Input("state", values["state"], "hidden") +
                "<button type=\"submit\">Continue</button></form><script>document.forms[0].submit();</script>";
        }

        private static string Input(string name, string value, string type)
        {
            return "<input type=\"" + type + "\" name=\"" + name + "\" value=\"" + WebUtility.HtmlEncode(value) + "\" />";
        }
    }
}
