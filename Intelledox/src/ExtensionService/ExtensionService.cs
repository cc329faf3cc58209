using System.Collections.Generic;
using Intelledox.Extension.IdentityExtension;

namespace Intelledox.ExtensionService
{
    /// <summary>
    /// The enabled sign-in extensions: here the forms (user name and password) one.
    /// </summary>
    public static class ExtensionService
    {
        private static readonly FormsIdentityExtension m_Forms = new FormsIdentityExtension();

        public static FormsIdentityExtension ActiveFormsIdentityExtension()
        {
            return m_Forms;
        }

        public static FormsIdentityExtension ActiveIdentityExtension()
        {
            return m_Forms;
        }

        public static IEnumerable<FormsIdentityExtension> GetIdentities()
        {
            return new[] { m_Forms };
        }
    }
}
