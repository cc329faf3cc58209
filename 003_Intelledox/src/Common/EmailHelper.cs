using System;
using System.IO;
using System.Net.Mail;
using System.Web;

namespace Intelledox.Common
{
    /// <summary>
    /// Sends mail.
    /// </summary>
    public static class EmailHelper
    {
        /// <summary>
        /// Sends an HTML mail through the SMTP settings of the application's configuration.
        /// </summary>
        public static void SendEmail(string category, Guid userGuid, string subject, string to, string from, string fromName, string body,
            Guid businessUnitGuid, Guid projectGuid)
        {
            using (var client = new SmtpClient())
            using (var message = new MailMessage(new MailAddress(from, fromName), new MailAddress(to)) { Subject = subject, Body = body, IsBodyHtml = true })
            {
                // A pickup folder given relative to the application lies in the application's folder.
                if (client.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory && !Path.IsPathRooted(client.PickupDirectoryLocation))
                {
                    client.PickupDirectoryLocation = Directory.CreateDirectory(
                        Path.Combine(HttpRuntime.AppDomainAppPath, client.PickupDirectoryLocation)).FullName;
                }
                client.Send(message);
            }
        }
    }
}
