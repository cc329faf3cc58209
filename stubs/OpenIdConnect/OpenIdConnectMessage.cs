// Stand-in for Microsoft.IdentityModel.Protocols' OpenIdConnectMessage (the package is not served here).
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Microsoft.IdentityModel.Protocols
{
    /// <summary>
    /// The parameters of an OpenID Connect request or response.
    /// </summary>
    public class OpenIdConnectMessage
    {
        private readonly Dictionary<string, string> m_Parameters = new Dictionary<string, string>();

        /// <summary>
        /// The identity provider's authorize endpoint.
        /// </summary>
        public string IssuerAddress { get; set; }

        public string ClientId { get => this["client_id"]; set => this["client_id"] = value; }

        public string RedirectUri { get => this["redirect_uri"]; set => this["redirect_uri"] = value; }

        public string ResponseType { get => this["response_type"]; set => this["response_type"] = value; }

        public string ResponseMode { get => this["response_mode"]; set => this["response_mode"] = value; }

        public string Scope { get => this["scope"]; set => this["scope"] = value; }

        public string State { get => this["state"]; set => this["state"] = value; }

        public string Nonce { get => this["nonce"]; set => this["nonce"] = value; }

        public string IdToken { get => this["id_token"]; set => this["id_token"] = value; }

        public string AccessToken { get => this["access_token"]; set => this["access_token"] = value; }

        private string this[string name]
        {
            get => m_Parameters.TryGetValue(name, out var value) ? value : null;
            set => m_Parameters[name] = value;
        }

        /// <summary>
        /// The authorize endpoint with the message's parameters in its query.
        /// </summary>
        public string CreateAuthenticationRequestUrl()
        {
            return IssuerAddress + "?" + string.Join("&", m_Parameters.Select(p => p.Key + "=" + HttpUtility.UrlEncode(p.Value)));
        }
    }
}
