using System;
using Intelledox.Model;

namespace Intelledox.Controller
{
    /// <summary>
    /// The product's licence. Its keys are signed by the maker and cannot be had here, so it
    /// answers an invalid licence with no modules; only a test can set another answer.
    /// </summary>
    public static class LicenseController
    {
        private static LicenseType m_Type = LicenseType.Invalid;
        private static IntelledoxModule[] m_Modules = new IntelledoxModule[0];

        public static License GetLicense(Guid businessUnitGuid)
        {
            return new License { Type = m_Type };
        }

        public static bool HasModule(Guid businessUnitGuid, IntelledoxModule module)
        {
            return Array.IndexOf(m_Modules, module) >= 0;
        }

        /// <summary>
        /// For tests: the answer from now on; SetLicense(LicenseType.Invalid) puts the refusal back.
        /// </summary>
        internal static void SetLicense(LicenseType type, params IntelledoxModule[] modules)
        {
            m_Type = type;
            m_Modules = modules;
        }
    }
}
