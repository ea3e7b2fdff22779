namespace Box.OutLook_AddIn
{
    using System;
    using Box.Backstage.Services;
    using Box.Backstage.Utils;
    using Box.FileSharing;
    using GlobalLibrary;
    using System.Diagnostics;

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
