using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Intelledox;
using Intelledox.Controller;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Security.Tests
{
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<TestDatabase>
    {
    }

    /// <summary>
    /// Shared by the tests on the database: the configuration through the service locator, and
    /// tenants and users with new names, so the tests can run again on the same database.
    /// </summary>
    public class TestDatabase
    {
        public TestDatabase()
        {
            Configure();
            // Lets System.Web read its (empty) configuration outside a web host, as new HttpCookie does.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        /// <summary>
        /// Serves appsettings.json with these settings (name, value, ...) over it.
        /// </summary>
        public static void Configure(params string[] settings)
        {
            var overrides = new Dictionary<string, string>();
            for (int i = 0; i < settings.Length; i += 2)
            {
                overrides[settings[i]] = settings[i + 1];
            }
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .AddInMemoryCollection(overrides)
                .Build();
            ServiceLocator.SetLocatorProvider(() => new Infiniti.Web.ConfigurationLocator(configuration));
        }

        public static Guid CreateTenant()
        {
            var tenant = Guid.NewGuid();
            Db.Execute("insert into business_unit (business_unit_guid, identify_business_unit, name, tenant_key) "
                + "select @p0, max(identify_business_unit) + 1, @p1, @p2 from business_unit", tenant, "Test " + tenant, new byte[32]);
            return tenant;
        }

        public static int Buid(Guid tenant)
        {
            return BusinessUnitController.GetBusinessUnit(tenant).IdentifyBusinessUnit;
        }

        public static void SetOption(Guid tenant, string name, string value)
        {
            Db.Execute("insert into global_options values (@p0, @p1, @p2) on conflict (business_unit_guid, option_code) "
                + "do update set option_value = excluded.option_value", tenant, name, value);
        }

        /// <summary>
        /// A new user of the tenant with that password, as the library reads it back.
        /// </summary>
        public static Intelledox.Model.User CreateUser(Guid tenant, string password = "Start123")
        {
            var user = new Intelledox.DataObjects.User("user" + Guid.NewGuid().ToString("N"), password) { BusinessUnitGuid = tenant };
            bool exceedsLicenseLimit = false;
            user.Update(ref exceedsLicenseLimit);
            return UserController.GetUser(user.UserGuid);
        }

        /// <summary>
        /// Sets a column of the user's row, e.g. Change(user, "disabled", true).
        /// </summary>
        public static void Change(Intelledox.Model.User user, string column, object value)
        {
            Db.Execute("update app_user set " + column + " = @p1 where user_guid = @p0", user.UserGuid, value);
        }
    }
}
