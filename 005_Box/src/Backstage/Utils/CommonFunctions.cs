/*
 * Static helpers for the Outlook add-in: resource lookup of images and localized strings, file
 * extension checks, file hashing, registry switches and a per-product flag that records whether
 * the last session closed cleanly. GetString sets the thread's UI culture before every lookup, so
 * strings resolve in the language that culture maps to. GetImageList builds one shared image list
 * from GetObject on first use and returns the same instance afterwards. Switches are read from the
 * local machine's Box for Office key, while the closed-successfully flag is written to and read
 * from the current user's key, under a name both sides build from the same prefix and product.
 * Several helpers log exceptions and return a default instead of throwing.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Box.GlobalLibrary;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Globals = Box.OutLook_AddIn.Globals;

namespace Box.Backstage.Utils
{
    public static class CommonFunctions
    {
        /// <summary>
        /// Prefix of the per-product flag name; SetClosedSuccessfullyFlag and
        /// AddInCrashedPreviously must append the same product string for the reader to find what
        /// the writer stored.
        /// </summary>
        private static readonly string closedSuccessfullyFlagKeyName = "ClosedSuccessfully";

        /// <summary>
        /// Null until the first GetImageList call, then reused by every later caller.
        /// </summary>
        private static ImageList _imageListSmall;

        /// <summary>
        /// Returns null both when the resource manager has no object for the key and when the
        /// lookup throws; in the second case the exception is logged with the calling method's name
        /// and the key.
        /// </summary>
        public static object GetObject(string key)
        {
            object result = null;
            try
            {
                result = Box.OutLook_AddIn.Properties.Resources.ResourceManager.GetObject(key);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(1), key));
                return result;
            }
            return result;
        }

        public static string GetString(string key)
        {
            // The culture is set first because the resource manager picks the localized string
            // from the current thread's UI culture.
            SetThreadCulture();

            // On an exception the result stays empty; a key with no entry comes back from the
            // resource manager as null instead, so callers can see either.
            string result = string.Empty;
            try
            {
                result = Box.OutLook_AddIn.Localization.Resources.ResourceManager.GetString(key);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, string.Format("{0}, Key {1}", Logging.GetModuleAndMethodName(1), key));
                return result;
            }
            //Appended 2 zero width characters to the resource string as a tag
            //To identify it during internationlisation testing as a resource string
            if (result != null && result.Length <= 2)
            {
                // For example "OK" (2 characters) becomes 4 characters that look the same on
                // screen, and an empty string becomes just the two markers; null skips the tag and
                // is returned as null.
                result += "\u200B\u200B";
            }

            return result;
        }

        /// <summary>
        /// The name is not read, so the result is true for any input, null included.
        /// </summary>
        public static bool IsSupportedDocumentType(string name)
        {
            // Every file can be attached to a mail or saved from one.
            return true;
        }

        /// <summary>
        /// The extension is taken after the last dot and lowercased, and each entry is compared
        /// with ordinal Equals; for example "Report.PDF" gives "pdf", which matches an entry "pdf"
        /// but not ".pdf". A name with no dot gives an empty extension, which matches only an empty
        /// entry.
        /// </summary>
        public static bool IsSupportedFileFormat(SavingFileFormat savingFormat, string name)
        {
            var extFile = GetFileExtension(name).ToLowerInvariant();
            return savingFormat.Extensions.Any(ext => ext.Equals(extFile));
        }

        /// <summary>
        /// Splits on every dot and keeps the last piece: "archive.tar.gz" gives "gz", "README"
        /// gives "", and "name." gives "" because the split leaves an empty last piece. A null name
        /// throws.
        /// </summary>
        public static string GetFileExtension(string name)
        {
            var splitedName = name.Split('.');
            if (splitedName.Length <= 1)
            {
                return string.Empty;
            }
            return splitedName[splitedName.Length - 1].ToLower();
        }

        /// <summary>
        /// Does nothing when there are no subscribers; handlers receive null EventArgs, not
        /// EventArgs.Empty, so they must not read the second argument.
        /// </summary>
        public static void FireEvent(object obj, EventHandler eventHandler)
        {
            if (eventHandler != null)
            {
                eventHandler(obj, null);
            }
        }

        /// <summary>
        /// The host application's version string, as reported by the Outlook Application object.
        /// </summary>
        public static string AppVersion()
        {
            return Globals.ThisAddIn.Application.Version;
        }

        public static string AppName()
        {
            return "Outlook";
        }

        /// <summary>
        /// Extension method on a file path. FileShare.ReadWrite lets the file be hashed while
        /// another process still has it open for writing. The result is 40 uppercase hex
        /// characters, because BitConverter writes pairs like "AB-CD" and the dashes are removed. A
        /// missing file throws.
        /// </summary>
        public static string GetSha1(this string path)
        {
            using (var fostream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sha1 = new SHA1CryptoServiceProvider())
                    return BitConverter.ToString(sha1.ComputeHash(fostream)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Only the presence of the value counts: any stored value, even 0, turns the footer off.
        /// </summary>
        public static bool DoNotAddFooter()
        {
            var registrySettings = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office");
            return registrySettings != null && registrySettings.GetValue("EmailFooterDisabled") != null;
        }

        /// <summary>
        /// As with DoNotAddFooter, the prompt counts as disabled as soon as the value exists,
        /// whatever it holds.
        /// </summary>
        public static bool OutlookPromptDisabled()
        {
            var registrySettings = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Box\Box for Office");
            return registrySettings != null && registrySettings.GetValue("OutlookPromptDisabled") != null;
        }

        /// <summary>
        /// A null ribbon is skipped; an exception from Invalidate is logged and not passed on to
        /// the caller.
        /// </summary>
        public static void InvalidateRibbon(IRibbonUI ribbon)
        {
            if (ribbon != null)
            {
                try
                {
                    ribbon.Invalidate();
                }
                catch (Exception ex)
                {
                    Logging.LogException(ex, "exception during invalidating the backstage", Logging.GetModuleAndMethodName(1));
                }
            }
        }

        /// <summary>
        /// On failure the error is logged and the thread keeps the UI culture it had before.
        /// </summary>
        public static void SetThreadCulture()
        {
            try
            {
                // Outlook's UI language follows the regional settings: the thread's culture is
                // mapped to a supported UI culture.
                Box.OutLook_AddIn.InternalLocalization.SetThreadUICulture(Thread.CurrentThread);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, "exception during setting the thread culture.", Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when called with no values, since LINQ Max rejects an
        /// empty sequence.
        /// </summary>
        public static int Max(params int[] values)
        {
            return values.Max();
        }

        /// <summary>
        /// A point in the parent's coordinates, left-aligned with the control and 10 pixels below
        /// its bottom edge; for example Location (20, 30) and Height 25 give (20, 65).
        /// </summary>
        public static Point PointBelow(Control control)
        {
            return new Point(control.Location.X, control.Location.Y + control.Height + 10);
        }

        /// <summary>
        /// File.Delete does not throw for a file that does not exist; other failures, such as a
        /// file in use or denied access, are logged and not thrown.
        /// </summary>
        internal static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Deletes the folder with all its contents; any failure, including a missing folder, is
        /// logged, and a failure partway through can leave part of the tree deleted.
        /// </summary>
        internal static void DeleteFolder(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName(1));
            }
        }

        /// <summary>
        /// Get image list where key is image name and value is image
        /// </summary>
        /// <returns></returns>
        public static ImageList GetImageList()
        {
            // The list is filled only once; after that the same populated instance is returned.
            if (_imageListSmall == null)
            {
                // Every image added is scaled to 24 by 28 pixels when the list draws it.
                _imageListSmall = new ImageList
                                      {
                                          ImageSize = new Size(24, 28)//only small
                                      };

                // Keys are lowercase extensions, in the same form GetFileExtension returns, so a
                // caller can pick an icon straight from a file name.
                _imageListSmall.Images.Add("3gp", GetObject("_64_3gp") as Image);
                _imageListSmall.Images.Add("3gpp", GetObject("_64_3gpp") as Image);
                _imageListSmall.Images.Add("aac", GetObject("_64_aac") as Image);
                _imageListSmall.Images.Add("ai", GetObject("_64_ai") as Image);
                _imageListSmall.Images.Add("aiff", GetObject("_64_aiff") as Image);
                _imageListSmall.Images.Add("asp", GetObject("_64_asp") as Image);
                _imageListSmall.Images.Add("aspx", GetObject("_64_aspx") as Image);
                _imageListSmall.Images.Add("avi", GetObject("_64_avi") as Image);
                _imageListSmall.Images.Add("bmp", GetObject("_64_bmp") as Image);
                _imageListSmall.Images.Add("c", GetObject("_64_c") as Image);
                _imageListSmall.Images.Add("cdr", GetObject("_64_cdr") as Image);
                _imageListSmall.Images.Add("cplusplus", GetObject("_64_cplusplus") as Image);
                _imageListSmall.Images.Add("css", GetObject("_64_css") as Image);
                _imageListSmall.Images.Add("csv", GetObject("_64_csv") as Image);
                _imageListSmall.Images.Add("db", GetObject("_64_db") as Image);
                _imageListSmall.Images.Add("doc", GetObject("_64_doc") as Image);
                _imageListSmall.Images.Add("docx", GetObject("_64_docx") as Image);
                _imageListSmall.Images.Add("dot", GetObject("_64_dot") as Image);
                _imageListSmall.Images.Add("dotx", GetObject("_64_dotx") as Image);
                _imageListSmall.Images.Add("dwf", GetObject("_64_dwf") as Image);
                _imageListSmall.Images.Add("eps", GetObject("_64_eps") as Image);
                _imageListSmall.Images.Add("fla", GetObject("_64_fla") as Image);
                _imageListSmall.Images.Add("flv", GetObject("_64_flv") as Image);
                _imageListSmall.Images.Add("fnt", GetObject("_64_fnt") as Image);
                _imageListSmall.Images.Add("fon", GetObject("_64_fon") as Image);
                _imageListSmall.Images.Add("gdoc", GetObject("_64_gdoc") as Image);
                _imageListSmall.Images.Add("gdraw", GetObject("_64_gdraw") as Image);
                _imageListSmall.Images.Add("gif", GetObject("_64_gif") as Image);
                _imageListSmall.Images.Add("gslide", GetObject("_64_gslide") as Image);
                _imageListSmall.Images.Add("htm", GetObject("_64_htm") as Image);
                _imageListSmall.Images.Add("html", GetObject("_64_html") as Image);
                _imageListSmall.Images.Add("indd", GetObject("_64_indd") as Image);
                _imageListSmall.Images.Add("java", GetObject("_64_java") as Image);
                _imageListSmall.Images.Add("jpeg", GetObject("_64_jpeg") as Image);
                _imageListSmall.Images.Add("jpg", GetObject("_64_jpg") as Image);
                _imageListSmall.Images.Add("js", GetObject("_64_js") as Image);
                _imageListSmall.Images.Add("jsp", GetObject("_64_jsp") as Image);
                _imageListSmall.Images.Add("key", GetObject("_64_key") as Image);
                _imageListSmall.Images.Add("m3u", GetObject("_64_m3u") as Image);
                _imageListSmall.Images.Add("m4a", GetObject("_64_m4a") as Image);
                _imageListSmall.Images.Add("m4v", GetObject("_64_m4v") as Image);
                _imageListSmall.Images.Add("md", GetObject("_64_md") as Image);
                _imageListSmall.Images.Add("mid", GetObject("_64_mid") as Image);
                _imageListSmall.Images.Add("midi", GetObject("_64_midi") as Image);
                _imageListSmall.Images.Add("mov", GetObject("_64_mov") as Image);
                _imageListSmall.Images.Add("mp3", GetObject("_64_mp3") as Image);
                _imageListSmall.Images.Add("mp4", GetObject("_64_mp4") as Image);
                _imageListSmall.Images.Add("mpeg", GetObject("_64_mpeg") as Image);
                _imageListSmall.Images.Add("mpg", GetObject("_64_mpg") as Image);
                _imageListSmall.Images.Add("numbers", GetObject("_64_numbers") as Image);
                _imageListSmall.Images.Add("odp", GetObject("_64_odp") as Image);
                _imageListSmall.Images.Add("ods", GetObject("_64_ods") as Image);
                _imageListSmall.Images.Add("odt", GetObject("_64_odt") as Image);
                _imageListSmall.Images.Add("otf", GetObject("_64_otf") as Image);
                _imageListSmall.Images.Add("otp", GetObject("_64_otp") as Image);
                _imageListSmall.Images.Add("ots", GetObject("_64_ots") as Image);
                _imageListSmall.Images.Add("ott", GetObject("_64_ott") as Image);
                _imageListSmall.Images.Add("pages", GetObject("_64_pages") as Image);
                _imageListSmall.Images.Add("pdd", GetObject("_64_pdd") as Image);
                _imageListSmall.Images.Add("pdf", GetObject("_64_pdf") as Image);
                _imageListSmall.Images.Add("php", GetObject("_64_php") as Image);
                _imageListSmall.Images.Add("png", GetObject("_64_png") as Image);
                _imageListSmall.Images.Add("pot", GetObject("_64_pot") as Image);
                _imageListSmall.Images.Add("potx", GetObject("_64_potx") as Image);
                _imageListSmall.Images.Add("ppt", GetObject("_64_ppt") as Image);
                _imageListSmall.Images.Add("pptx", GetObject("_64_pptx") as Image);
                _imageListSmall.Images.Add("ps", GetObject("_64_ps") as Image);
                _imageListSmall.Images.Add("psb", GetObject("_64_psb") as Image);
                _imageListSmall.Images.Add("qt", GetObject("_64_qt") as Image);
                _imageListSmall.Images.Add("ra", GetObject("_64_ra") as Image);
                _imageListSmall.Images.Add("ram", GetObject("_64_ram") as Image);
                _imageListSmall.Images.Add("rar", GetObject("_64_rar") as Image);
                _imageListSmall.Images.Add("raw", GetObject("_64_raw") as Image);
                _imageListSmall.Images.Add("rtf", GetObject("_64_rtf") as Image);
                _imageListSmall.Images.Add("scala", GetObject("_64_scala") as Image);
                _imageListSmall.Images.Add("sql", GetObject("_64_sql") as Image);
                _imageListSmall.Images.Add("svg", GetObject("_64_svg") as Image);
                _imageListSmall.Images.Add("tgz", GetObject("_64_tgz") as Image);
                _imageListSmall.Images.Add("tif", GetObject("_64_tif") as Image);
                _imageListSmall.Images.Add("tiff", GetObject("_64_tiff") as Image);
                _imageListSmall.Images.Add("ttf", GetObject("_64_ttf") as Image);
                _imageListSmall.Images.Add("txt", GetObject("_64_txt") as Image);
                _imageListSmall.Images.Add("tz", GetObject("_64_tz") as Image);
                _imageListSmall.Images.Add("vsd", GetObject("_64_vsd") as Image);
                _imageListSmall.Images.Add("wav", GetObject("_64_wav") as Image);
                _imageListSmall.Images.Add("webba", GetObject("_64_webba") as Image);
                _imageListSmall.Images.Add("wma", GetObject("_64_wma") as Image);
                _imageListSmall.Images.Add("wmv", GetObject("_64_wmv") as Image);
                _imageListSmall.Images.Add("wpd", GetObject("_64_wpd") as Image);
                _imageListSmall.Images.Add("wpl", GetObject("_64_wpl") as Image);
                _imageListSmall.Images.Add("zip", GetObject("_64_zip") as Image);
                _imageListSmall.Images.Add("xhtml", GetObject("_64_xhtml") as Image);
                _imageListSmall.Images.Add("xls", GetObject("_64_xls") as Image);
                _imageListSmall.Images.Add("xlsx", GetObject("_64_xlsx") as Image);
                _imageListSmall.Images.Add("xlt", GetObject("_64_xlt") as Image);
                _imageListSmall.Images.Add("xltx", GetObject("_64_xltx") as Image);
                _imageListSmall.Images.Add("xml", GetObject("_64_xml") as Image);
                _imageListSmall.Images.Add("xhtml", GetObject("_64_xhtml") as Image);
                // The two folder icons use keys that are not file extensions.
                _imageListSmall.Images.Add("folderPrivate", GetObject("_64_folder_private") as Image);
                _imageListSmall.Images.Add("folderCollab", GetObject("_64_folder_collab") as Image);
            }
            return _imageListSmall;
        }

        /// <summary>
        /// Gets set interval for flushing logging to preference system
        /// if empty or zero returning zero
        /// </summary>
        /// <returns></returns>
        public static int GetMetricsIntervalMinutes()
        {
            // Stays 0 when the key is missing, the value is missing or the value does not parse as
            // an integer; for example a stored 15 gives "15" and then 15, while "abc" gives 0.
            int result = 0;

            string key = "SendMetricsIntervalMinutes";

            var registrySettings = Registry.LocalMachine.OpenSubKey(System.IO.Path.Combine("SOFTWARE", @"Box\Box for Office"));

            if (registrySettings != null)
            {
                object obj = registrySettings.GetValue(key);

                if (obj != null)
                {
                    // TryParse also writes 0 into result when parsing fails, so the default holds.
                    int.TryParse(obj.ToString(), out result);
                }
            }
            // The resolved interval is logged on every call, including when it falls back to 0.
            Logging.Log(string.Format("{0}:{1}", key, result), Logging.LogLevel.Info);

            return result;
        }

        /// <summary>
        /// Each host application keeps its own flag under the same subkey.
        /// </summary>
        public static void SetClosedSuccessfullyFlag(bool value, string product)
        {
            // The product name is appended to the key, so each host application keeps its own flag
            // under the same subkey, e.g. "ClosedSuccessfully" plus "Outlook" gives
            // "ClosedSuccessfullyOutlook".
            var settingKeyName = $"{closedSuccessfullyFlagKeyName}{product}";

            try
            {
                string subKey = System.IO.Path.Combine("SOFTWARE", @"Box\Box for Office");

                // CreateSubKey opens the key or creates it if it is missing; the flag is stored as
                // a DWORD, 1 for true and 0 for false.
                Registry.CurrentUser.CreateSubKey(subKey).SetValue(settingKeyName, Convert.ToInt32(value), RegistryValueKind.DWord);

                Logging.Log(string.Format("ClosedSuccessfully Flag set to: {0}", value.ToString()), Logging.LogLevel.Verbose);
            }
            catch (Exception ex)
            {
                // A failed write is logged and not thrown, so the stored flag keeps its previous
                // value.
                Logging.Log(string.Format("ClosedSuccessfully Flag failed to be set: {0}", ex.ToString()), Logging.LogLevel.Info);
            }
        }

        /// <summary>
        /// Returns true only when the flag exists and reads as false; for example a stored DWORD 0
        /// converts to false and so reports a crash, while a missing key, a missing value or a
        /// failed read gives false.
        /// </summary>
        public static bool AddInCrashedPreviously(string product)
        {
            var settingKeyName = $"{closedSuccessfullyFlagKeyName}{product}";

            try
            {
                bool result = false;

                string subKey = System.IO.Path.Combine("SOFTWARE", @"Box\Box for Office");

                var registrySettings = Registry.CurrentUser.OpenSubKey(subKey);

                if (registrySettings != null && (registrySettings.GetValue(settingKeyName) != null))
                {
                    // Convert.ToBoolean accepts the stored integer; a value stored in another form
                    // that cannot be converted throws and is caught below, giving false.
                    result = !Convert.ToBoolean(registrySettings.GetValue(settingKeyName));
                }

                return result;
            }
            catch (Exception ex)
            {
                Logging.Log(string.Format("ClosedSuccessfully Flag read failed: {0}", ex.ToString()), Logging.LogLevel.Info);
                return false;
            }
        }

        /// <summary>
        /// Default values of registry keys will be false if the registry key is not set.
        /// Hence if when default false we don't enable the feature,
        /// (e.g. SharedLinkGettingStartedTooltip - can be enable shareable link before onboarding workflow)
        /// we need to explicitly add the registry and set its value to true
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool IsEnabledInRegistry(string key, bool defaultValue)
        {
            // The default is returned whenever GetLocalMachineSubKeyValue returns false; only a
            // value it read is logged and returned.
            bool value;
            if (!RegistryUtils.GetLocalMachineSubKeyValue(@"Software\Box\Box for Office", key, out value))
            {
                return defaultValue;
            }

            Logging.Log($"{key} is set in registry to {value}", Logging.LogLevel.Verbose);
            return value;
        }

        public static bool IsWebView2Enabled()
        {
            // Sign-in through WebView2 stays on unless the registry value says otherwise.
            return IsEnabledInRegistry("LoginWithWebView2", true);
        }

        public static bool IsAllowSSOUsingOSPrimaryAccountEnabled()
        {
            // Single sign-on through the system's primary account also defaults to on when the
            // registry value is not read.
            return IsEnabledInRegistry("WebView2AllowSingleSignOnUsingOSPrimaryAccount", true);
        }
    }
}
