/*
 * Serves the web layer's shared settings: connection strings, licence lookup, mode flags read from
 * the request or configuration, redirect URLs and scripts, and theme fragments. Theme fragments
 * come from the files under App_Themes for the theme picked by GetThemeName. They are cached in
 * static concurrent dictionaries keyed by business unit plus theme name. GetThemeSection cuts the
 * tag for a SkinId out of the theme's first .skin file, and GetThemeProperty or ThemePageTitle
 * then takes the text= attribute or the inner text. ClearCachedThemes resets every cache and the
 * remembered default theme.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Infiniti.MvcControllers.Resources;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Intelledox.Model;

namespace Infiniti.MvcControllers
{
    using System.Linq;

    using Intelledox.Controller;

    using Microsoft.Extensions.Configuration;
    using CommonServiceLocator;

    using Microsoft.Security.Application;

    /// <summary>
    /// Common app level settings
    /// </summary>
    public class ApplicationSettings
    {
        /// <summary>
        /// Null means the configured default theme has not been read yet; after the first read it
        /// holds the setting, or "" when none is configured.
        /// </summary>
        private static string m_ThemeDefaultName;
        /// <summary>
        /// Each theme cache maps business unit GUID text plus theme name to one rendered fragment,
        /// and the dictionary itself is also the lock object used while the entry is built.
        /// </summary>
        private static ConcurrentDictionary<string, string> m_ThemeCss;
        private static ConcurrentDictionary<string, string> m_ThemePageTitle;
        private static ConcurrentDictionary<string, string> m_ThemeWizardHeaderLogo;
        private static ConcurrentDictionary<string, string> m_ThemeWizardFooter;
        private static ConcurrentDictionary<string, string> m_ThemeWizardHeader;
        private static ConcurrentDictionary<string, string> m_ThemeLoginBefore;
        private static ConcurrentDictionary<string, string> m_ThemeLoginAfter;
        private static ConcurrentDictionary<string, string> m_ThemeHeaderLogoSkin;
        private static ConcurrentDictionary<string, string> m_ThemeHomePageBottomLeft;
        private static ConcurrentDictionary<string, string> m_ThemePortalDefaultBody;
        private static ConcurrentDictionary<string, string> m_ThemeActionFailed;
        private static ConcurrentDictionary<string, string> m_ThemeFinishBefore;
        private static ConcurrentDictionary<string, string> m_ThemeExpiredContent;
        private static ConcurrentDictionary<string, string> m_ThemeErrorsOccurred;
        private static ConcurrentDictionary<string, string> m_ThemeWorkflowStep;
        private static ConcurrentDictionary<string, string> m_ThemeFinishAfter;

        private ApplicationSettings()
        {
        }

        static ApplicationSettings()
        {
            // Runs before any static member is used, so every cache dictionary exists before the
            // first lookup.
            ClearCachedThemes();
        }

        /// <summary>
        /// Assigns new dictionaries instead of emptying the old ones, and resets the default theme
        /// name so it is read from configuration again on next use.
        /// </summary>
        public static void ClearCachedThemes()
        {
            m_ThemeDefaultName = null;
            m_ThemeCss = new ConcurrentDictionary<string, string>();
            m_ThemePageTitle = new ConcurrentDictionary<string, string>();
            m_ThemeWizardHeaderLogo = new ConcurrentDictionary<string, string>();
            m_ThemeWizardFooter = new ConcurrentDictionary<string, string>();
            m_ThemeWizardHeader = new ConcurrentDictionary<string, string>();
            m_ThemeLoginBefore = new ConcurrentDictionary<string, string>();
            m_ThemeLoginAfter = new ConcurrentDictionary<string, string>();
            m_ThemeHeaderLogoSkin = new ConcurrentDictionary<string, string>();
            m_ThemeHomePageBottomLeft = new ConcurrentDictionary<string, string>();
            m_ThemePortalDefaultBody = new ConcurrentDictionary<string, string>();
            m_ThemeActionFailed = new ConcurrentDictionary<string, string>();
            m_ThemeFinishBefore = new ConcurrentDictionary<string, string>();
            m_ThemeExpiredContent = new ConcurrentDictionary<string, string>();
            m_ThemeErrorsOccurred = new ConcurrentDictionary<string, string>();
            m_ThemeWorkflowStep = new ConcurrentDictionary<string, string>();
            m_ThemeFinishAfter = new ConcurrentDictionary<string, string>();
        }

        #region Connection
        /// <summary>
        /// Puts an OLE DB provider prefix in front of the same SQL connection string that SqlConn
        /// returns.
        /// </summary>
        public static string Conn => @"Provider=SQLOLEDB.1;" + SqlConn;

        /// <summary>
        /// SQL Connection string
        /// </summary>
        public static string SqlConn => ServiceLocator.Current.GetInstance<IConfigurationRoot>().GetConnectionString("DefaultConnection");
        #endregion

        #region License
        public static License LicenseV10(Guid businessUnitGuid)
        {
            return LicenseController.GetLicense(businessUnitGuid);
        }
        #endregion

        /// <summary>
        /// Are we in Portal mode?
        /// </summary>
        public static bool PortalMode
        {
            get
            {
                // A request value of empty, "0" or "false" in any case falls back to
                // configuration; any other request value turns portal mode on.
                string portalMode = HttpContext.Current.Request["Portal"];

                if (string.IsNullOrEmpty(portalMode) || string.Equals(portalMode, @"0") || string.Equals(portalMode, "False", StringComparison.OrdinalIgnoreCase))
                {
                    // The configuration value is only tested for being non-empty, so any text
                    // there turns the mode on.
                    portalMode = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:portal"];
                    if (string.IsNullOrEmpty(portalMode))
                    {
                        return false;
                    }

                    return true;
                }

                return true;
            }
        }

        /// <summary>
        /// Are we in Portal mode (Save and Resume)?
        /// </summary>
        public static bool PortalSaveMode
        {
            get
            {
                string portalSaveMode = HttpContext.Current.Request["PortalSave"];

                if (string.IsNullOrEmpty(portalSaveMode) || string.Equals(portalSaveMode, @"0") || string.Equals(portalSaveMode, "False", StringComparison.OrdinalIgnoreCase))
                {
                    portalSaveMode = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:PortalSave"];
                    if (string.IsNullOrEmpty(portalSaveMode))
                    {
                        return false;
                    }

                    return true;
                }

                return true;
            }
        }

        /// <summary>
        /// Are we in Wizard mode?
        /// </summary>
        public static bool WizardMode
        {
            get
            {
                string wizardMode = HttpContext.Current.Request["WizardMode"];

                if (string.IsNullOrEmpty(wizardMode) || string.Equals(wizardMode, @"0") || string.Equals(wizardMode, "False", StringComparison.OrdinalIgnoreCase))
                {
                    wizardMode = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:WizardMode"];
                    if (string.IsNullOrEmpty(wizardMode))
                    {
                        return false;
                    }

                    return true;
                }

                return true;
            }
        }

        /// <summary>
        /// Reads configuration only: true just for "1" or "true" in any case, and false when the
        /// setting is missing.
        /// </summary>
        public static bool AllowTimeout
        {
            get
            {
                string allowTimeout = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:AllowTimeout"];

                if (string.Equals(allowTimeout, @"1") || string.Equals(allowTimeout, "True", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Redirect current request to "Default" page (Home or Portal)
        /// </summary>
        public static void RedirectToDefault()
        {
            HttpContext.Current.Response.Redirect(DefaultPageURL());
        }

        /// <summary>
        /// Redirect current request to "Default" page (Home or Portal) 
        /// with a given query string
        /// </summary>
        /// <param name="queryString">Query string</param>
        public static void RedirectToDefault(string queryString)
        {
            // The query string is appended as given after a "?", so callers pass it without a
            // leading question mark.
            HttpContext.Current.Response.Redirect(DefaultPageURL() + "?" + queryString);
        }

        /// <summary>
        /// Returns an ActionResult that will redirect the page to the home page with no message.
        /// </summary>
        /// <param name="basePath"></param>
        /// <returns></returns>
        public static ActionResult HomePageResultScript(string basePath)
        {
            return HomePageResultScript(basePath, "");
        }

        /// <summary>
        /// Returns an ActionResult that will redirect the page to the home page with a given message.
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ActionResult HomePageResultScript(string basePath, string message)
        {
            return RedirectScript(DefaultPageURL(basePath), message);
        }
        
        /// <summary>
        /// Returns an ActionResult that will redirect the page to the log off page with a given message.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ActionResult LogOffResultScript(string message)
        {
            return RedirectScript(ProduceLogOffURL(), message);
        }

        /// <summary>
        /// Redirects to the body with a given path and shows a message if specified.  
        /// Javascript will prevent browsers unloading from showing a security dialog.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ActionResult RedirectScript(string path, string message)
        {
            // When a message is given, JavaScriptEncode turns it into a quoted script literal, so
            // it can go straight into alert(...).
            string alertMessage = string.IsNullOrEmpty(message) ? "" : "alert(" + Encoder.JavaScriptEncode(message) + ");";

            // The script clears the wizard's dirty flag before navigating, and this must come
            // first or the page could ask the user before leaving.
            return new ContentResult
            {
                Content = "<script type=\"text/javascript\">if (window.wiz != null) { wiz.formIsDirty=false; }" + alertMessage + "window.location='" + path + "';</script>",
                ContentEncoding = System.Text.Encoding.UTF8,
                ContentType = "text/html",
            };
        }

        public static ActionResult HomePageActionResult()
        {
            return new RedirectResult(DefaultPageURL());
        }

        /// <summary>
        /// Should use bundling or all separate JS/CSS files be used?
        /// </summary>
        public static bool Bundle
        {
            get 
            {
                return true;
            }
        }

        /// <summary>
        /// Defaults to true: only the exact text "false", in any case, turns the CDN off, and a
        /// missing setting leaves it on.
        /// </summary>
        public static bool UseCdn => !string.Equals(ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:UseCdn"], "false", StringComparison.OrdinalIgnoreCase);

        #region URLs
        /// <summary>
        /// Provide the string of tags needed to include the stylesheet for the current tenant
        /// </summary>
        /// <param name="webPath"></param>
        /// <returns></returns>
        public static string ThemeCss(string webPath)
        {
            // The cache key joins the business unit and the theme name, so tenants with the same
            // theme still get separate entries.
            var businessUnit = UserSettings.BusinessUnit.ToString();
            var themeName = GetThemeName();
            var key = businessUnit + themeName;

            // The first check skips the lock on a cache hit. The second check, inside the lock,
            // stops two threads from building the same entry.
            if (!m_ThemeCss.ContainsKey(key))
            {
                lock (m_ThemeCss)
                {
                    if (!m_ThemeCss.ContainsKey(key))
                    {
                        // Every .css file in the theme folder becomes one link tag, in the order
                        // Directory.GetFiles returns them; a folder with no CSS files caches "".
                        var physicalPath = HttpContext.Current.Server.MapPath("~") + @"\App_Themes\" + themeName;
                        var output = "";
                        foreach (string file in Directory.GetFiles(physicalPath, "*.css"))
                        {
                            output += "<link href=\"" + webPath + "App_Themes/" + themeName + "/" + Path.GetFileName(file) + "\" type=\"text/css\" rel=\"stylesheet\" />";
                        }
                        
                        m_ThemeCss.TryAdd(key, output);
                    }
                }
            } 
            
            return m_ThemeCss[key];
        }

        /// <summary>
        /// PageTitle, argh!!!!  Old theme was PageTitleSkin (with attribute of text=).  
        /// New theme is PageTitle, with a value inside.
        /// </summary>
        public static string ThemePageTitle
        {

            get
            {
                var businessUnit = UserSettings.BusinessUnit.ToString();
                var themeName = GetThemeName();

                var key = businessUnit + themeName;

                lock (m_ThemePageTitle)
                {
                    // A title taken from the tenant skin is cached under the business unit plus
                    // "Skin", not per theme, so once found it wins for every theme of that tenant.
                    if (m_ThemePageTitle.ContainsKey(string.Format("{0}Skin", businessUnit)))
                    {
                        return m_ThemePageTitle[string.Format("{0}Skin", businessUnit)];
                    }

                    // This lookup happens inside the lock on each call until a tenant title has
                    // been cached.
                    Skin tenantSkin = SkinController.GetTenantSkin(Guid.Parse(businessUnit), false, false);
                    if (tenantSkin != null && tenantSkin.HasTitle)
                    {
                        m_ThemePageTitle.TryAdd(string.Format("{0}Skin", businessUnit), tenantSkin.SiteTitle);
                        return m_ThemePageTitle[string.Format("{0}Skin", businessUnit)];
                    }
                    

                    if (!m_ThemePageTitle.ContainsKey(key))
                    {
                        string output = "Cybevex Infiniti";
                        if (!string.IsNullOrEmpty(themeName))
                        {
                            string pageTitle = GetThemeSection(themeName, "PageTitle");
                            if (!string.IsNullOrEmpty(pageTitle))
                            {
                                // Only the part before the first '>' is searched for text=, so a
                                // "text=" inside the element's body is not mistaken for the
                                // attribute.
                                var valueStartIndex = pageTitle.IndexOf('>');
                                if (pageTitle.Substring(0, valueStartIndex).IndexOf(@"text=", StringComparison.OrdinalIgnoreCase) > -1)
                                {
                                    var textStart = pageTitle.IndexOf(@"text=", StringComparison.OrdinalIgnoreCase) + 6;
                                    var text = pageTitle.Substring(textStart, pageTitle.Length - textStart);
                                    output = text.Substring(0, text.IndexOf("\""));
                                }
                                else
                                {
                                    output += GetThemeSectionValue(pageTitle);
                                }   
                            }
                        }
                        m_ThemePageTitle.TryAdd(key, output);
                    }
                }
                
                return m_ThemePageTitle[key];
            }
        }

        public static string ThemeWizardHeaderLogo => GetThemeProperty(m_ThemeWizardHeaderLogo, "WizardHeaderLogoSkin");

        public static string ThemeWizardHeader => GetThemeProperty(m_ThemeWizardHeader, "WizardHeaderSkin");

        public static string ThemeLoginBefore 
        {
            get
            {
                return GetThemeProperty(m_ThemeLoginBefore, "LoginBeforeSkin");
            } 
        }

        public static string ThemeLoginAfter
        {
            get
            {
                return GetThemeProperty(m_ThemeLoginAfter, "LoginAfterSkin");
            }
        }

        public static string ThemeWizardFooter => GetThemeProperty(m_ThemeWizardFooter, "WizardFooterSkin");

        public static string ThemeHeaderLogoSkin => GetThemeProperty(m_ThemeHeaderLogoSkin, "HeaderLogoSkin");

        public static string ThemeHomePageBottomLeft => GetThemeProperty(m_ThemeHomePageBottomLeft, "HomePageBottomLeft");

        public static string ThemePortalDefaultBody => GetThemeProperty(m_ThemePortalDefaultBody, "PortalDefaultBody");

        public static string ThemeActionFailed => GetThemeProperty(m_ThemeActionFailed, "ActionFailedSkin");

        public static string ThemeFinishBefore => GetThemeProperty(m_ThemeFinishBefore, "FinishBeforeSkin");

        public static string ThemeExpiredContent => GetThemeProperty(m_ThemeExpiredContent, "ExpiredContentSkin");

        public static string ThemeErrorsOccurred => GetThemeProperty(m_ThemeErrorsOccurred, "ErrorsOccurredSkin");

        public static string ThemeWorkflowStep => GetThemeProperty(m_ThemeWorkflowStep, "WorkflowStepSkin");

        public static string ThemeFinishAfter => GetThemeProperty(m_ThemeFinishAfter, "FinishAfterSkin");

        /// <summary>
        /// Shared by all the simple theme properties: the caller picks a cache dictionary and the
        /// SkinId to look up, and the result is the tag's text= value, its inner text, or "" when
        /// there is no theme or no matching tag.
        /// </summary>
        private static string GetThemeProperty(ConcurrentDictionary<string, string> dictionary, string key)
        {
            var businessUnit = UserSettings.BusinessUnit.ToString();
            var themeName = GetThemeName();

            var cacheKey = businessUnit + themeName;

            // The check outside the lock skips locking on a cache hit, and the repeat check inside
            // the lock stops two threads building the same entry.
            if (!dictionary.ContainsKey(cacheKey))
            {
                lock (dictionary)
                {
                    if (!dictionary.ContainsKey(cacheKey))
                    {
                        string output = "";
                        if (!string.IsNullOrEmpty(themeName))
                        {
                            var themeSection = GetThemeSection(themeName, key);
                            if (!string.IsNullOrEmpty(themeSection))
                            {
                                var valueStartIndex = themeSection.IndexOf('>');
                                // Old-style tags hold the value in a text= attribute and new-style
                                // tags hold it between the tags, and this test chooses between the
                                // two.
                                if (themeSection.Substring(0, valueStartIndex).IndexOf(@"text=", StringComparison.OrdinalIgnoreCase) > -1)
                                {
                                    // The +6 skips text=" including the opening quote; for
                                    // example, with text="Hello" />, text begins at H and is cut
                                    // at the next quote, giving Hello.
                                    var textStart = themeSection.IndexOf(@"text=", StringComparison.OrdinalIgnoreCase) + 6;
                                    var text = themeSection.Substring(textStart, themeSection.Length - textStart);
                                    output = text.Substring(0, text.IndexOf("\""));
                                }
                                else
                                {
                                    // For <asp:label SkinId="X">Hi</asp:label>, the value is
                                    // everything between the first '>' and the 12-character
                                    // closing tag: Hi.
                                    output = GetThemeSectionValue(themeSection);
                                }
                            }
                        }
                        // Empty results are cached too, so a theme that lacks a section does not
                        // re-read the skin file on every request.
                        dictionary.TryAdd(cacheKey, output);
                    }
                }
            }
            return dictionary[cacheKey];
        }

        private static string GetThemeName()
        {
            // The theme cookie is used only if the name has no "..", no invalid file-name
            // characters, is not ".", and names an existing folder under App_Themes; otherwise the
            // configured default is used.
            var cookie = HttpContext.Current.Request.Cookies["MyTheme"];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
            {
                var themeName = cookie.Value;
                if (themeName.IndexOf("..", StringComparison.Ordinal) == -1
                    && themeName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1
                    && !string.Equals(themeName.Trim(), ".", StringComparison.Ordinal)
                    && Directory.Exists(HttpContext.Current.Server.MapPath("~") + @"\App_Themes\" + themeName))
                {
                    return themeName;
                }
            }

            if (m_ThemeDefaultName == null)
            {
                // A missing setting is stored as "", which marks it as read, so configuration is
                // consulted once until ClearCachedThemes resets it.
                m_ThemeDefaultName = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:Theme"] ?? "";
            }

            return m_ThemeDefaultName;
        }

        private static string GetThemeSection(string themeName, string skinId)
        {
            // Only the first .skin file that Directory.GetFiles returns is read, and null is
            // returned when the folder has none or the SkinId is missing.
            var physicalPath = HttpContext.Current.Server.MapPath("~") + @"\App_Themes\" + themeName;

            var files = Directory.GetFiles(physicalPath, "*.skin");
            if (files.Length > 0)
            {
                var content = File.ReadAllText(files[0]);
                // The SkinId match ignores case, and tagStart is then the last '<' before it,
                // which is the start of the element that holds the attribute.
                var valueStart = content.IndexOf("SkinId=\"" + skinId + "\"", StringComparison.OrdinalIgnoreCase);
                if (valueStart > -1)
                {
                    var tagStart = content.Substring(0, valueStart).LastIndexOf(@"<");
                    var tagClose = content.IndexOf(@"/>", tagStart);
                    if (tagClose > -1)
                    {
                        // If another '<' comes before the first "/>", that "/>" belongs to a later
                        // element, so this tag is not self-closing and its end has to be found
                        // differently.
                        var nextTagPos = content.IndexOf('<', tagStart + 1);
                        if (nextTagPos > -1 & tagClose > nextTagPos)
                        {
                            tagClose = -1;
                        }
                        else
                        {
                            // Moves past the two characters of "/>" so the returned section
                            // includes the whole self-closing tag.
                            tagClose += 2;
                        }
                    }

                    if (tagClose == -1)
                    {
                        // For tags that are not self-closing the section runs through the matching
                        // closing label tag, and the +12 is that tag's length.
                        tagClose = content.IndexOf("</asp:label>", tagStart, StringComparison.OrdinalIgnoreCase) + 12;
                    }
                    return content.Substring(tagStart, tagClose - tagStart);
                }
                else
                {
                    return null;
                }
            }
            
            return null;
        }

        private static string GetThemeSectionValue(string node)
        {
            // Takes the text after the first '>' and drops the last 12 characters, which
            // GetThemeSection leaves as the closing label tag.
            var valueStart = node.IndexOf(@">") + 1;
            return node.Substring(valueStart, node.Length - valueStart - 12);  // minus close tag string ("</asp:label>")
        }

        /// <summary>
        /// Full URL of manage component.  
        /// </summary>
        public static string ManageUrl
        {
            get
            {
                // A configured URL always ends with "/" when returned; when no URL is configured
                // the value from GlobalOptionsController is returned as it comes.
                string manageURL = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:ManageURL"];
                if (string.IsNullOrEmpty(manageURL))
                {
                    manageURL = GlobalOptionsController.GetManageUrl(UserSettings.BusinessUnit, false, true);
                }
                else if (!manageURL.EndsWith("/"))
                {
                    manageURL += "/";
                }

                return manageURL;
            }
        }

        /// <summary>
        /// Full URL of produce component.  
        /// </summary>
        public static string ProduceUrl
        {
            get
            {
                string produceURL = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:ProduceURL"];
                if (string.IsNullOrEmpty(produceURL))
                {
                    produceURL = GlobalOptionsController.GetProduceUrl(UserSettings.BusinessUnit, false, true);
                } else if (!produceURL.EndsWith("/"))
                {
                    produceURL += "/";
                }

                return produceURL;
            }
        }

        /// <summary>
        /// URL of api for getting client location ie freegeoip.net/json/
        /// </summary>
        public static string LocationApiUrl
        {
            get
            {
                // A blank or whitespace-only setting counts as missing and gets the built-in
                // default.
                string locationApiURL = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:LocationApiURL"];
                if (string.IsNullOrWhiteSpace(locationApiURL))
                {
                    locationApiURL = "http://freegeoip.net/json/";
                }
                return locationApiURL;

            }
        }

        /// <summary>
        /// Absolute path of landing page for current context
        /// </summary>
        /// <returns></returns>
        public static string DefaultPageURL()
        {
            return DefaultPageURL("~/");
        }

        /// <summary>
        /// Full path of log off action
        /// </summary>
        /// <returns></returns>
        public static string ProduceLogOffURL(bool isTemp = false)
        {
            return string.Format("{0}{1}Account/LogOff{2}", ProduceUrl, ProduceUrl.EndsWith("/") ? string.Empty : "/", isTemp ? "?temp=1" : string.Empty);
        }

        /// <summary>
        /// Absolute path of landing page for current context
        /// </summary>
        /// <returns></returns>
        public static string DefaultPageURL(string basePath)
        {
            // A configured DefaultPageURL is returned as it stands and overrides both basePath and
            // the portal flags.
            string url = ServiceLocator.Current.GetInstance<IConfigurationRoot>()["AppSettings:DefaultPageURL"];
            
            if (string.IsNullOrEmpty(url))
            {
                // Either portal flag picks the portal page: with basePath "~/" the result is
                // "~/Home/Portal", and otherwise "~/Home".
                if (PortalMode || PortalSaveMode)
                {
                    url = basePath + "Home/Portal";
                }
                else
                {
                    url = basePath + "Home";
                }
            }

            return url;
        }
        #endregion
        
        public static string GetUsernameText()
        {
            var usernameText = GlobalOptionsController.GetUsernameText(false);
            // An empty setting falls back to the localised Username resource string.
            usernameText = string.IsNullOrEmpty(usernameText) ? Strings.Username : usernameText;
            return usernameText;
        }
    }
}
