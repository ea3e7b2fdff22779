namespace Box.OutLook_AddIn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using Box.Backstage.Services;
    using Box.Backstage.Utils;
    using Box.FileSharing;
    using GlobalLibrary;
    using System.Diagnostics;
    using Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Common utilities.
    /// </summary>
    internal static class CommonUtils
    {
        /// <summary>
        /// Gets dialog title
        /// </summary>
        public static string DIALOG_TITLE
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Opens a URL in the default browser.
        /// </summary>
        /// <param name="url">The URL to lauch.</param>
        public static void Browse(string url)
        {
            try
            {
                // Process.Start with a URL hands it to the shell, which opens it with the default
                // handler for that scheme.
                Process.Start(url); // Lauch URL in default windows Browser
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller never sees whether the link
                // opened.
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1)); // Log Exception
            }
        }

        /// <summary>
        /// Get exception details
        /// </summary>
        /// <param name="exception">The AggregateException.</param>
        /// <returns>Return the exception details.</returns>
        public static string GetExceptionDetails(AggregateException exception)
        {
            // A null exception yields an empty string rather than null.
            string errorDetails = string.Empty;

            if (exception != null)
            {
                errorDetails = exception.ToString();

                if (exception.InnerException != null)
                {
                    // The inner exception's text is appended after the full aggregate text, so its
                    // details can appear twice in the result.
                    errorDetails += exception.InnerException.ToString();
                }
            }

            return errorDetails;
        }

        /// <summary>
        /// Writes one line per resource with a shared link (its name, the link and who can open it)
        /// into the mail, at the start of the body or at its end, as HTML or plain text after the
        /// body's format; the footer follows unless the registry turns it off.
        /// </summary>
        public static void InsertLinks(IEnumerable<BoxResource> resources, MailItem message, bool startOf)
        {
            var linked = resources.Where(resource => resource.SharedLink != null && !string.IsNullOrEmpty(resource.SharedLink.Url)).ToList();
            if (linked.Count == 0)
            {
                return;
            }
            string footer = CommonFunctions.DoNotAddFooter()
                ? string.Empty
                : string.Format(CommonFunctions.GetString("Footer"), CommonFunctions.GetString("ApplicationName"));

            if (message.BodyFormat == OlBodyFormat.olFormatHTML)
            {
                var html = new StringBuilder("<div>");
                foreach (BoxResource resource in linked)
                {
                    html.AppendFormat("<p><a href=\"{0}\">{1}</a> ({2})</p>", WebUtility.HtmlEncode(resource.SharedLink.Url),
                        WebUtility.HtmlEncode(resource.Name), WebUtility.HtmlEncode(AccessString(resource)));
                }
                if (footer.Length > 0)
                {
                    html.AppendFormat("<p>{0}</p>", WebUtility.HtmlEncode(footer));
                }
                html.Append("</div>");

                string body = message.HTMLBody ?? string.Empty;
                int bodyTag = body.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                int at = startOf
                    ? (bodyTag < 0 ? 0 : body.IndexOf('>', bodyTag) + 1)
                    : body.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                message.HTMLBody = body.Insert(at < 0 ? body.Length : at, html.ToString());
            }
            else
            {
                var text = new StringBuilder();
                foreach (BoxResource resource in linked)
                {
                    text.AppendLine(string.Format("{0}: {1} ({2})", resource.Name, resource.SharedLink.Url, AccessString(resource)));
                }
                if (footer.Length > 0)
                {
                    text.AppendLine(footer);
                }
                message.Body = startOf ? text + Environment.NewLine + message.Body : message.Body + Environment.NewLine + text;
            }
        }

        /// <summary>
        /// Get string based on the resource SharedLink's Access property
        /// </summary>
        /// <param name="resource">BoxResource to Get access string for.</param>
        /// <returns>String based on the resource SharedLink's Access property.</returns>
        private static string AccessString(BoxResource resource)
        {
            string access = string.Empty;

            // With no access value, or a value other than the three handled, the result stays an
            // empty string.
            if (resource.SharedLink.Access != null)
            {
                switch (resource.SharedLink.Access)
                {
                    case BoxSharedLinkAccessType.company:
                        access = CommonFunctions.GetString("LinkAccessCompany");
                        break;

                    case BoxSharedLinkAccessType.collaborators:
                        access = CommonFunctions.GetString("LinkAccessCollaborators");
                        break;

                    case BoxSharedLinkAccessType.open:
                        access = CommonFunctions.GetString("LinkAccessAnyone");
                        break;
                }
            }
            return access;
        }

        /// <summary>
        /// Get the LoginViewManager instance.
        /// </summary>
        private static ILoginViewManager LoginViewManager
        {
            get
            {
                // Resolved from the service locator on every read rather than cached.
                return ServiceLocator.Instance.GetService<ILoginViewManager>();
            }
        }
    }
}
