using System;
using System.Linq;
using System.Web;
using Intelledox.Controller;
using Intelledox.Data.Service;

namespace Intelledox.Common.Web
{
    /// <summary>
    /// Finds the tenant a request is for.
    /// </summary>
    public static class BusinessUnitLogic
    {
        /// <summary>
        /// The tenant named by the request's buid value or IxBUIdentifier cookie, else Guid.Empty.
        /// </summary>
        public static Guid RequestedBusinessUnit()
        {
            var request = HttpContext.Current.Request;
            return int.TryParse(request.QueryString["buid"] ?? request.Cookies["IxBUIdentifier"]?.Value, out int buid)
                ? BusinessUnitController.Query("identify_business_unit = @p0", buid).FirstOrDefault()?.BusinessUnitGuid ?? Guid.Empty
                : Guid.Empty;
        }

        /// <summary>
        /// The requested tenant, else the only tenant, else the default tenant.
        /// </summary>
        public static Guid DetermineBusinessUnit()
        {
            var requested = RequestedBusinessUnit();
            if (requested != Guid.Empty)
            {
                return requested;
            }
            var tenants = new IntelledoxCatalog().BusinessUnits.Take(2).ToList();
            return tenants.Count == 1 ? tenants[0].BusinessUnitGuid : GlobalOptionsController.GetDefaultTenant(false);
        }
    }
}
