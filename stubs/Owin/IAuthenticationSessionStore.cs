// Stand-in for Microsoft.Owin.Security.Cookies' session store interface (the package is not served here).
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Cookies
{
    /// <summary>
    /// Keeps sign-in tickets on the server; the cookie holds only the key.
    /// </summary>
    public interface IAuthenticationSessionStore
    {
        Task<string> StoreAsync(AuthenticationTicket ticket);

        Task<AuthenticationTicket> RetrieveAsync(string key);
    }
}
