/*
 * Starts the web application and an identity provider as child processes under mono, waits until
 * the login page answers, and gives tests a Browser that drives the site over HTTP. WebCollection
 * shares one WebFixture and one TestDatabase across the Web collection, so the processes start
 * once and Dispose kills them. Browser keeps its own cookies and never follows redirects, so tests
 * read Location themselves. Post and Upload can first fetch a form page for its anti-forgery
 * token; MailTo and Totp read mail the application writes to disk and compute authenticator codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Intelledox.Common;
using Xunit;

namespace Security.Tests
{
    [CollectionDefinition("Web")]
    public class WebCollection : ICollectionFixture<WebFixture>, ICollectionFixture<TestDatabase>
    {
    }

    /// <summary>
    /// The web application served by the stand-in web host, with the identity-provider stand-in
    /// that appsettings.json names, as the README starts them.
    /// </summary>
    public class WebFixture : IDisposable
    {
        public const string Address = "http://localhost:8081";
        private readonly List<Process> m_Processes = new List<Process>();

        public WebFixture()
        {
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Four levels above the test output folder is taken as the repository root, and the
            // output folder's last two names (for example Debug/net472) locate the matching builds
            // of both helper programs.
            var root = bin.Parent.Parent.Parent.Parent.FullName;
            var build = bin.Parent.Name + "/" + bin.Name;
            Start(root, "stubs/WebHost/bin/" + build + "/WebHost.exe", "Infiniti.Web " + Address + "/");
            Start(root, "stubs/IdentityProvider/bin/" + build + "/IdentityProvider.exe",
                "http://localhost:8090/ \"a local client secret of at least 32 characters\"");
            MailFolder = Path.Combine(root, "Infiniti.Web", "App_Data", "Mail");
            // Polls once a second; after 120 failures, about two minutes, it kills the started
            // processes itself, since a constructor that throws leaves no fixture to dispose.
            for (int i = 0; !Answers(); i++)
            {
                if (i == 120)
                {
                    Dispose();
                    throw new TimeoutException("The web host did not answer.");
                }
                Thread.Sleep(1000);
            }
        }

        public static string MailFolder { get; private set; }

        private static bool Answers()
        {
            try
            {
                // While the host starts, connection failures arrive wrapped in AggregateException
                // through Result and count as not answering, as does any status other than 200.
                return new Browser().Get("/Account/Login").Status == HttpStatusCode.OK;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private void Start(string root, string program, string arguments)
        {
            // With UseShellExecute off, mono runs directly, given the full program path followed
            // by its arguments as one command line.
            m_Processes.Add(Process.Start(new ProcessStartInfo("mono", Path.Combine(root, program) + " " + arguments)
            {
                WorkingDirectory = root,
                UseShellExecute = false,
            }));
        }

        public void Dispose()
        {
            // Only processes still running are killed, since Kill on an exited process throws.
            m_Processes.Where(p => !p.HasExited).ToList().ForEach(p => p.Kill());
        }

        /// <summary>
        /// The text of the newest mail to that address.
        /// </summary>
        public static string MailTo(string address)
        {
            // Mail files are taken newest first by last write time; the first whose text holds the
            // To: header wins, and First throws when none does.
            return new DirectoryInfo(MailFolder).GetFiles("*.eml").OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => File.ReadAllText(f.FullName)).First(m => m.Contains("To: " + address));
        }

        /// <summary>
        /// The six-digit code of an authenticator app for that Base32 secret now.
        /// </summary>
        public static string Totp(string secret)
        {
            // The counter counts 30-second steps since the Unix epoch: 89.6 seconds rounds to 90,
            // giving 3. BitConverter gives the eight bytes in machine order, and Reverse makes
            // them big-endian on little-endian machines, as HMAC input needs.
            var counter = BitConverter.GetBytes((long)Math.Round((DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds) / 30).Reverse().ToArray();
            var hash = new HMACSHA1(Base32Encoding.ToBytes(secret)).ComputeHash(counter);
            // The low four bits of the last hash byte give an offset of 0 to 15, so the four bytes
            // read stay inside the 20-byte SHA-1 hash. Clearing the top bit keeps the number
            // positive; mod 1000000 with D6 keeps six digits, so 42 becomes 000042.
            int offset = hash[hash.Length - 1] & 0xf;
            return (((hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000).ToString("D6");
        }
    }

    /// <summary>
    /// A browser on the application: keeps cookies, does not follow redirects, fills in the
    /// anti-forgery token of the form it posts.
    /// </summary>
    public class Browser
    {
        public readonly CookieContainer Cookies = new CookieContainer();
        private readonly HttpClient m_Client;

        /// <summary>
        /// A browser that names the tenant with the IxBUIdentifier cookie, when one is given.
        /// </summary>
        public Browser(Guid tenant = default(Guid))
        {
            // Without redirects a 302 stays visible to the test, and the shared container carries
            // cookies across every call.
            m_Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false });
            if (tenant != Guid.Empty)
            {
                // The cookie holds the tenant's numeric identifier, not its Guid, and belongs to
                // the application's address.
                Cookies.Add(new Uri(WebFixture.Address), new Cookie("IxBUIdentifier", TestDatabase.Buid(tenant).ToString()));
            }
        }

        public class Page
        {
            public HttpStatusCode Status;
            public string Location;
            public string Text;
        }

        public Page Get(string url, string header = null, string value = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(WebFixture.Address), url));
            if (header != null)
            {
                request.Headers.Add(header, value);
            }
            // Blocking on Result keeps the helpers synchronous; transport failures surface as
            // AggregateException.
            return Read(m_Client.SendAsync(request).Result);
        }

        /// <summary>
        /// Posts the fields, with the anti-forgery token of the page at formUrl when one is given.
        /// </summary>
        public Page Post(string url, string formUrl, params string[] fields)
        {
            return Read(m_Client.PostAsync(new Uri(new Uri(WebFixture.Address), url), new FormUrlEncodedContent(Fields(formUrl, fields))).Result);
        }

        /// <summary>
        /// Posts the fields and one file as multipart/form-data, as a form with a file input does.
        /// </summary>
        public Page Upload(string url, string formUrl, string fileField, string fileName, byte[] file, params string[] fields)
        {
            var content = new MultipartFormDataContent();
            foreach (var field in Fields(formUrl, fields))
            {
                content.Add(new StringContent(field.Value), "\"" + field.Key + "\"");
            }
            // Names are wrapped in quotes, as a browser writes them in a multipart form.
            content.Add(new ByteArrayContent(file), "\"" + fileField + "\"", "\"" + fileName + "\"");
            return Read(m_Client.PostAsync(new Uri(new Uri(WebFixture.Address), url), content).Result);
        }

        private List<KeyValuePair<string, string>> Fields(string formUrl, string[] fields)
        {
            var values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                values.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            }
            if (formUrl != null)
            {
                // The token is read from the hidden input of the page at formUrl, or is empty when
                // none matches; that GET shares the cookie container, so any anti-forgery cookie
                // it sets goes out with the post.
                values.Add(new KeyValuePair<string, string>("__RequestVerificationToken",
                    Regex.Match(Get(formUrl).Text, "__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)").Groups[1].Value));
            }
            return values;
        }

        /// <summary>
        /// Signs in through the identity provider with these claims (name, value, ...).
        /// </summary>
        public Page SignInWithOpenIdConnect(params string[] claims)
        {
            // The application's OidcLogin redirects to the provider, whose page's hidden inputs
            // are posted back with the claim pairs added. The provider answers with a form whose
            // fields are posted to the application root to finish signing in; an odd last claim
            // name is dropped.
            var authorize = new Uri(Get("/Account/OidcLogin").Location);
            var form = Regex.Matches(m_Client.GetStringAsync(authorize).Result, "type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\"")
                .Cast<Match>().Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value)))
                .Concat(Enumerable.Range(0, claims.Length / 2).Select(i => new KeyValuePair<string, string>(claims[2 * i], claims[2 * i + 1])));
            var postBack = m_Client.PostAsync(authorize, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
            return Read(m_Client.PostAsync(WebFixture.Address + "/", new FormUrlEncodedContent(Regex.Matches(postBack, "name=\"([^\"]+)\" value=\"([^\"]*)\"")
                .Cast<Match>().Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))))).Result);
        }

        /// <summary>
        /// The body is HTML-decoded once here so tests match plain text; Location is null when the
        /// response sends none.
        /// </summary>
        private static Page Read(HttpResponseMessage response)
        {
            return new Page
            {
                Status = response.StatusCode,
                Location = response.Headers.Location?.OriginalString,
                Text = WebUtility.HtmlDecode(response.Content.ReadAsStringAsync().Result),
            };
        }
    }
}
