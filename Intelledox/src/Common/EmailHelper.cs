using System;
using System.Configuration;
using System.IO;
using System.Net.Configuration;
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
                // Mono's SmtpClient does not read the delivery method of the configuration; a pickup
                // folder given relative to the application lies in the application's folder.
                var settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                if (settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    client.DeliveryMethod = settings.DeliveryMethod;
                    client.PickupDirectoryLocation = Directory.CreateDirectory(
                        Path.Combine(HttpRuntime.AppDomainAppPath, settings.SpecifiedPickupDirectory.PickupDirectoryLocation)).FullName;
                }
                client.Send(message);
            }
        }
    }
}
