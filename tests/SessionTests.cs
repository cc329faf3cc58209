/*
 * Checks, on the shared test database, which claims SessionProperties.GetClaimsIdentity gives a
 * signed-in user and how UserSessionController stores, returns and drops a ticket. The first test
 * reads one temporary user's identity twice: once with an answer file id, the last flag false and
 * nothing licensed, then with no id, the flag true and one module licensed. The second stores a
 * ticket, reads it back and checks that unknown or logged-out keys give null.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Claims;
using Intelledox;
using Intelledox.Auth;
using Intelledox.Controller;
using Intelledox.Model;
using Microsoft.Owin.Security;
using Xunit;

namespace Security.Tests
{
    [Collection("Database")]
    public class SessionTests
    {
        [Fact]
        public void ClaimsOfASignedInUser()
        {
            Guid tenant = TestDatabase.CreateTenant();
            var user = TestDatabase.CreateUser(tenant);
            TestDatabase.Change(user, "is_temporary_user", true);
            var role = Guid.NewGuid();
            Db.Execute("insert into role values (@p0, @p1, 'Designer', @p2)", role, tenant, new[] { "PRJ_DESIGN", "CNT_MANAGE" });
            new Intelledox.DataObjects.UserRole { RoleGuid = role, UserGuid = user.UserGuid }.Update();

            var identity = SessionProperties.GetClaimsIdentity(user.UserId, 7, false);

            Assert.Equal("Cookies", identity.AuthenticationType);
            Assert.Equal(user.UserGuid.ToString(), identity.FindFirst(ClaimTypes.NameIdentifier).Value);
            Assert.Equal(user.UserId.ToString(), identity.FindFirst("UserId").Value);
            Assert.Equal("Infiniti", identity.FindFirst("BusinessUnit").Issuer);
            Assert.Equal(tenant.ToString(), identity.FindFirst("BusinessUnit").Value);
            // Each claim becomes value|issuer, so code and issuer are compared together;
            // CNT_MANAGE is missing while no module is licensed.
            Assert.Equal(new[] { "PRJ_DESIGN|Infiniti" }, identity.FindAll("HasRole").Select(c => c.Value + "|" + c.Issuer));
            Assert.Equal("7", identity.FindFirst("CurrentAnswerFileID").Value);
            Assert.True(identity.HasClaim(c => c.Type == "NoLogout"));
            Assert.True(identity.HasClaim(c => c.Type == "IsTemporaryUser"));

            // The license setting outlives the call, so finally resets it to Invalid even if
            // GetClaimsIdentity throws.
            LicenseController.SetLicense(LicenseType.Valid, IntelledoxModule.DynamicContent);
            try
            {
                identity = SessionProperties.GetClaimsIdentity(user.UserId, null, true);
            }
            finally
            {
                LicenseController.SetLicense(LicenseType.Invalid);
            }
            // Now both role codes become claims, and with no answer file id and the flag true
            // neither CurrentAnswerFileID nor NoLogout is added.
            Assert.Equal(2, identity.FindAll("HasRole").Count());
            Assert.False(identity.HasClaim(c => c.Type == "NoLogout" || c.Type == "CurrentAnswerFileID"));
        }

        [Fact]
        public async Task SessionStoreRoundTrip()
        {
            var user = TestDatabase.CreateUser(TestDatabase.CreateTenant());
            var identity = SessionProperties.GetClaimsIdentity(user.UserId, null, true);
            var properties = new AuthenticationProperties { IsPersistent = true, ExpiresUtc = DateTimeOffset.UtcNow.AddHours(1) };
            properties.Dictionary["Location"] = "Here";
            var store = new UserSessionController();

            string key = await store.StoreAsync(new AuthenticationTicket(identity, properties));
            var ticket = await store.RetrieveAsync(key);

            Assert.Equal("Cookies", ticket.Identity.AuthenticationType);
            // Claims are compared in order as type, value, value type and issuer joined together,
            // so a reordered or retyped claim fails.
            Assert.Equal(identity.Claims.Select(c => c.Type + c.Value + c.ValueType + c.Issuer), ticket.Identity.Claims.Select(c => c.Type + c.Value + c.ValueType + c.Issuer));
            Assert.True(ticket.Properties.IsPersistent);
            // Expiry is compared in whole seconds, so finer precision may be lost in storage.
            Assert.Equal(properties.ExpiresUtc.Value.ToUnixTimeSeconds(), ticket.Properties.ExpiresUtc.Value.ToUnixTimeSeconds());
            Assert.Equal("Here", ticket.Properties.Dictionary["Location"]);
            Assert.Null(await store.RetrieveAsync("unknown"));

            // Logout is static and takes only the key, and the next RetrieveAsync proves that key
            // no longer finds the ticket.
            UserSessionController.Logout(key);
            Assert.Null(await store.RetrieveAsync(key));
        }
    }
}
