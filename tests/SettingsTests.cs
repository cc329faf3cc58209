/*
 * Checks tenant settings, licensing and the choice of tenant for a request, each on a new tenant
 * so repeated runs do not collide. Option getters are asked first with nothing stored, pinning
 * their defaults, then again after TestDatabase.SetOption writes rows. The license test relies on
 * the license being Invalid unless a test sets it and resets it in finally. The tenant tests send
 * an in-process request carrying a buid query value or an IxBUIdentifier cookie before asking
 * BusinessUnitLogic.
 */
using System;
using Intelledox.Common.Web;
using Intelledox.Controller;
using Intelledox.Model;
using Xunit;

namespace Security.Tests
{
    [Collection("Database")]
    public class SettingsTests
    {
        [Fact]
        public void OptionDefaultsAndStoredValues()
        {
            Guid tenant = TestDatabase.CreateTenant();

            Assert.Equal(0, GlobalOptionsController.GetInvalidPasswordAttempts(tenant, false));
            Assert.Equal(0, GlobalOptionsController.GetMinimumPasswordLength(tenant, false));
            Assert.Equal(0, GlobalOptionsController.GetPasswordHistoryCount(tenant, false));
            Assert.Equal("Cybevex Infiniti", GlobalOptionsController.GetSystemName(tenant, false));
            Assert.Equal("noreply@localhost", GlobalOptionsController.GetFromEmailAddress(tenant, false));
            Assert.True(GlobalOptionsController.GetShowProfilePage(tenant, false));
            // With no ProduceUrl stored, the getter returns the root path.
            Assert.Equal("/", GlobalOptionsController.GetProduceUrl(tenant, false, true));
            Assert.False(UserController.HasPasswordExpired(TestDatabase.CreateUser(tenant).UserGuid, tenant));

            TestDatabase.SetOption(tenant, "SystemName", "Forms");
            TestDatabase.SetOption(tenant, "ProduceUrl", "http://forms.test/app");
            Assert.Equal("Forms", GlobalOptionsController.GetSystemName(tenant, false));
            Assert.Equal("http://forms.test/app/", GlobalOptionsController.GetProduceUrl(tenant, false, true));
        }

        [Fact]
        public void LicenceRefusesUnlessATestSetsIt()
        {
            Guid tenant = TestDatabase.CreateTenant();
            Assert.Equal(LicenseType.Invalid, LicenseController.GetLicense(tenant).Type);
            Assert.False(LicenseController.HasModule(tenant, IntelledoxModule.ExternalUsers));

            LicenseController.SetLicense(LicenseType.Valid, IntelledoxModule.ExternalUsers);
            try
            {
                Assert.Equal(LicenseType.Valid, LicenseController.GetLicense(tenant).Type);
                Assert.True(LicenseController.HasModule(tenant, IntelledoxModule.ExternalUsers));
                // Only the module passed to SetLicense is granted, so Workflow stays off.
                Assert.False(LicenseController.HasModule(tenant, IntelledoxModule.Workflow));
            }
            finally
            {
                LicenseController.SetLicense(LicenseType.Invalid);
            }
        }

        [Fact]
        public void RequestedTenantFromBuidOrCookie()
        {
            Guid tenant = TestDatabase.CreateTenant();
            Guid other = TestDatabase.CreateTenant();

            InProcess.Request("/?buid=" + TestDatabase.Buid(tenant));
            Assert.Equal(tenant, BusinessUnitLogic.RequestedBusinessUnit());

            // This request has no buid in its query, so the tenant is read from the cookie
            // instead.
            InProcess.Request("/", "IxBUIdentifier=" + TestDatabase.Buid(other));
            Assert.Equal(other, BusinessUnitLogic.RequestedBusinessUnit());
            Assert.Equal(other, BusinessUnitLogic.DetermineBusinessUnit());
        }

        [Fact]
        public void WithoutARequestedTenantTheDefaultOneOfSeveral()
        {
            TestDatabase.CreateTenant();
            // No tenant has identifier 999999, so nothing is requested and DetermineBusinessUnit
            // falls back to a fixed tenant.
            InProcess.Request("/?buid=999999");

            Assert.Equal(Guid.Empty, BusinessUnitLogic.RequestedBusinessUnit());
            Assert.Equal(new Guid("9f3c2a4e-5b1d-4c7e-8a60-1d2b3c4d5e6f"), BusinessUnitLogic.DetermineBusinessUnit());
            // The default tenant from the options has identifier 1, even though other tenants
            // exist.
            Assert.Equal(1, TestDatabase.Buid(GlobalOptionsController.GetDefaultTenant(false)));
        }
    }
}
