/*
 * Wraps the Outlook COM attachment model for a mail item: it enumerates attachments, tells inline
 * body content apart from real attachments, counts or detects the real ones, deletes chosen ones
 * by index, and cleans text for use as a name. Each method releases every COM object it obtains
 * with Marshal.ReleaseComObject in a finally block, so objects are freed even when a call throws.
 * The counting and detection helpers chain GetAttachments into IsInline. IsInline in turn reads
 * MAPI properties through GetAttachmentProperty.
 */
using Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Box.OutLook_AddIn.Util
{
    internal static class OutlookUtils
    {
        /// <summary>
        /// Lazy iterator, so its finally blocks run when the consumer finishes or disposes the
        /// enumeration (Count and Any both do). Each yielded attachment is released as soon as the
        /// consumer moves to the next one, so a caller must not keep it past that step.
        /// </summary>
        internal static IEnumerable<Microsoft.Office.Interop.Outlook.Attachment> GetAttachments(MailItem message)
        {
            Microsoft.Office.Interop.Outlook.Attachments attachments = null;
            try
            {
                attachments = message.Attachments;
                if (attachments.Count > 0)
                {
                    // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
                    for (int i = 1; i <= attachments.Count; i++)
                    {
                        Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                        try
                        {
                            attachment = attachments[i];
                            yield return attachment;
                        }
                        finally
                        {
                            if (attachment != null)
                            {
                                Marshal.ReleaseComObject(attachment);
                                attachment = null;
                            }
                        }
                    }
                }
            }
            finally
            {
                if (attachments != null)
                {
                    Marshal.ReleaseComObject(attachments);
                    attachments = null;
                }
            }
        }

        /// <summary>
        /// Decides by the parent item's body format: plain or unspecified never counts as inline.
        /// HTML counts when a property equals 4 or its content id appears in the HTML body. Rich
        /// text counts when another property equals 6.
        /// </summary>
        internal static bool IsInline(Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            MailItem parent = null;
            try
            {
                parent = attachment.Parent;
                switch (parent.BodyFormat)
                {
                    case OlBodyFormat.olFormatUnspecified:
                    case OlBodyFormat.olFormatPlain:
                        return false;
                    case OlBodyFormat.olFormatHTML:
                        // A failed property read yields null, and null compared with 4 is false,
                        // so the check falls through to the content id test.
                        if (GetAttachmentProperty(attachment, "http://schemas.microsoft.com/mapi/proptag/0x37140003") == 4)
                        {
                            return true;
                        }
                        string contentId = GetAttachmentProperty(attachment, "http://schemas.microsoft.com/mapi/proptag/0x3712001E");
                        // The content id is matched case-insensitively anywhere in the HTML body.
                        // A blank or missing id is never treated as inline.
                        if (!string.IsNullOrWhiteSpace(contentId) &&
                            (0 <= parent.HTMLBody.IndexOf(contentId, System.StringComparison.OrdinalIgnoreCase)))
                        {
                            return true;
                        }
                        return false;
                    case OlBodyFormat.olFormatRichText:
                        return GetAttachmentProperty(attachment, "http://schemas.microsoft.com/mapi/proptag/0x37050003") == 6;
                    default:
                        return false;
                }
            }
            finally
            {
                if (parent != null)
                {
                    Marshal.ReleaseComObject(parent);
                    parent = null;
                }
            }
        }

        /// <summary>
        /// Matches on each attachment's own Index value, not on loop position, so the indexes must
        /// be Outlook's 1-based values.
        /// </summary>
        internal static void RemoveAttachments(MailItem message, IEnumerable<int> indexes)
        {
            List<Microsoft.Office.Interop.Outlook.Attachment> toRemove = null;
            Microsoft.Office.Interop.Outlook.Attachments attachments = null;
            try
            {
                attachments = message.Attachments;
                if (attachments.Count > 0)
                {
                    toRemove = new List<Microsoft.Office.Interop.Outlook.Attachment>();
                    // Matches are only collected here and deleted later. Deleting while looping
                    // would renumber the remaining attachments and shift Count under the loop.
                    for (int i = 1; i <= attachments.Count; i++)
                    {
                        Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                        attachment = attachments[i];
                        if (indexes.Contains(attachment.Index))
                        {
                            toRemove.Add(attachment);
                        }
                        else
                        {
                            // Attachments that are not kept are released at once. Kept ones are
                            // released after their Delete call.
                            Marshal.ReleaseComObject(attachment);
                            attachment = null;
                        }
                    }
                }
            }
            finally
            {
                // Deletion sits in the finally block, so matches collected before an exception are
                // still deleted.
                if (toRemove != null)
                {
                    foreach (Microsoft.Office.Interop.Outlook.Attachment attachment in toRemove)
                    {
                        attachment.Delete();
                        Marshal.ReleaseComObject(attachment);
                    }
                }
                if (attachments != null)
                {
                    Marshal.ReleaseComObject(attachments);
                    attachments = null;
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the property cannot be read (a COMException).
        /// Callers therefore compare the result with a value rather than assume one exists.
        /// </summary>
        private static dynamic GetAttachmentProperty(Microsoft.Office.Interop.Outlook.Attachment attachment, string schemaName)
        {
            object value = null;
            PropertyAccessor pa = null;
            try
            {
                pa = attachment.PropertyAccessor;
                value = pa.GetProperty(schemaName);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            finally
            {
                if (pa != null)
                {
                    Marshal.ReleaseComObject(pa);
                    pa = null;
                }
            }

            return value;
        }

        public static int ValidAttachmentsCount(this MailItem message)
        {
            if (message != null)
            {
                // Any inline attachment is skipped. For example, a message with two attachments
                // where one is an HTML image referenced by its content id counts as 1.
                return GetAttachments(message).Count(attachment => !IsInline(attachment)); ;
            }
            return 0;
        }

        public static bool MailItemHasValidAttachments(MailItem message)
        {
            if (message != null)
            {
                // Any stops at the first non-inline attachment. Disposing the iterator then
                // releases the attachments collection.
                return GetAttachments(message).Any(attachment => !IsInline(attachment)); ;
            }
            return false;
        }

        public static bool CurrentMessageHasAttachments()
        {
            // Returns false when no inspector window is open.
            Inspector currentInspector = Globals.ThisAddIn.Application.ActiveInspector();
            if (currentInspector != null)
            {
                // The as cast gives null for items that are not mail items, so those report false.
                MailItem currentMessage = currentInspector.CurrentItem as MailItem;
                try
                {
                    return MailItemHasValidAttachments(currentMessage);
                }
                finally
                {
                    if (currentMessage != null)
                    {
                        Marshal.ReleaseComObject(currentMessage);
                        currentMessage = null;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Each listed character, including the dot, becomes an underscore before trimming. For
        /// example, "a/b.txt " becomes "a_b_txt".
        /// </summary>
        internal static string RemoveInvalidCharacters(string text)
        {
            var invalidCharacters = new string[] { "\\", "/", "\"", ":", "<", ">", "|", "*", "?", "." };
            foreach (string character in invalidCharacters)
            {
                text = text.Replace(character, "_");
            }
            // trim name
            return text.Trim();
        }
    }
}
