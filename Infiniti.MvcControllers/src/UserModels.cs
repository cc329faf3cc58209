/*
 * View models bound by login and account pages, plus a date-parsing helper. The data annotations
 * on the login models mark required fields and cap lengths at 50 characters for MVC model
 * validation. AccountViewModel carries a user, their address book profile, custom contact fields
 * and select lists for the account form. DateHelper parses user-entered text in the user's
 * timezone and the current culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Mvc;
using Infiniti.Encryption;
using Intelledox.Auth;
using Intelledox.Common;
using Intelledox.Controller;
using Intelledox.DataObjects;
using Intelledox.Model;
using Microsoft.Owin.Security;

namespace Infiniti.MvcControllers
{
    public class TemporaryUserLoginViewModel
    {
        [Required]
        [StringLength(50)]
        public string AccessCode { get; set; }

        [StringLength(50)]
        public string Email { get; set; }
    }

    public class LoginViewModel
    {
        [Required]
        public string UserName { get; set; }

        /// <summary>
        /// Password has no Required attribute, so a login with only a user name still passes model
        /// validation.
        /// </summary>
        public string Password { get; set; }
    }

    public class AccountViewModel
    {
        public Intelledox.Model.User User { get; set; }
        public AddressBookItem Profile { get; set; }
        public List<ContactCustomFieldViewModel> CustomFields { get; set; }
        public bool ShowResetButton { get; set; }
        public bool IsResettingPassword { get; set; }
        public IList<SelectListItem> Cultures { get; set; }
        public IList<SelectListItem> Languages { get; set; }
        public IList<SelectListItem> Timezones { get; set; }
        public IList<SelectListItem> Themes { get; set; }
        public IList<SelectListItem> UserGroups { get; set; }

        /// <summary>
        /// CustomFields starts as an empty list so views and binders can add to it without a null
        /// check; the select lists stay null until a caller fills them.
        /// </summary>
        public AccountViewModel()
        {
            CustomFields = new List<ContactCustomFieldViewModel>();
        }
    }

    public class ContactCustomFieldViewModel
    {
        public string Title { get; set; }
        public string Value { get; set; }
        public int ValidationType { get; set; }
        public int Id { get; set; }
        public int Index { get; set; }
        public int AddressCustomFieldId { get; set; }
        public HttpPostedFileBase ValueBinary { get; set; }
    }

    public class DateHelper
    {
        /// <summary>
        /// An unparseable value yields DateTime.MinValue, which UserSettings.FormatLocalDate shows
        /// as an empty string and UserSettings.ToUniversalTime passes through unchanged.
        /// </summary>
        public static DateTime ToDate(string value)
        {
            DateTime date = DateTime.MinValue;
            if (Intelledox.Common.DateHelper.TryParseDate(value, ref date, UserSettings.GetTimezone(), System.Globalization.CultureInfo.CurrentCulture))
            {
                return date;
            }

            return DateTime.MinValue;
        }
    }
}
