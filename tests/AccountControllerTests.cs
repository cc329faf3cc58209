using System;
using System.Threading.Tasks;
using System.Web.Mvc;
using Infiniti.MvcControllers;
using Intelledox.Controller;
using Intelledox.Model;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The account jobs behind the licence check, with the licence that the test sets.
    /// </summary>
    [Collection("Database")]
    public class AccountControllerTests : IDisposable
    {
        public AccountControllerTests()
        {
            AuditLogger.AppName = "Produce";
            AuditLogger.SetupLogger();
            LicenseController.SetLicense(LicenseType.Valid, IntelledoxModule.ExternalUsers);
        }

        public void Dispose()
        {
            LicenseController.SetLicense(LicenseType.Invalid);
        }

        [Fact]
        public async Task FormsLoginSignsIn()
        {
            Guid tenant = TestDatabase.CreateTenant();
            var user = TestDatabase.CreateUser(tenant, "Start123");
            var context = InProcess.Request("/Account/Login?buid=" + TestDatabase.Buid(tenant));

            var result = await InProcess.Controller(context).Login(new LoginViewModel { UserName = user.Username, Password = "Start123" }, "/wizard/x");

            Assert.Equal("/wizard/x", ((RedirectResult)result).Url);
            Assert.Equal(user.UserGuid.ToString(), InProcess.SignedIn(context).FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier).Value);
        }
    }
}
