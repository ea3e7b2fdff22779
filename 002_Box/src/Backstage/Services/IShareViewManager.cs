/*
 * Declares the manager for the shared link of the open cloud document: fetching, creating and
 * removing it, and changing its access, permission and expiry. It also covers passing the link on
 * by mail, copying it and opening it. Changes are announced through SharedLinkModified, and user
 * actions are reported through UserAction and ReportUserAction.
 */
using System;
using System.Collections.Generic;
using Box.Backstage.Managers;
using Box.FileSharing;

namespace Box.Backstage.Services
{
    /// <summary>
    /// Shared link of the open cloud document and the actions on it.
    /// </summary>
    public interface IShareViewManager
    {
        event EventHandler SharedLinkModified;

        event EventHandler<UserActionEventArgs> UserAction;

        BoxSharedLink SharedLink { get; }

        bool GettingSharedInfo { get; set; }

        List<IAccessTypeWithLabel> AllowedAccessLevels { get; set; }

        DateTime NewExpiryDate { get; set; }

        int IndexForAccessLevel(BoxSharedLinkAccessType accessType);

        void HandlePermissionChange(int indexSelected);

        void FetchSharedLink();

        void GenerateSharedLink();

        void RemoveSharedLink();

        void ChangePermission(BoxPermission permission);

        void ShowDatePicker();

        /// <summary>
        /// Only boxFile is required; the access type defaults to the enum's default member, and
        /// expiry and permission default to null.
        /// </summary>
        void GetSharedLink(BoxFile boxFile, BoxSharedLinkAccessType accessType = BoxSharedLinkAccessType.@default, DateTime? expiry = null, BoxPermission permission = null, bool removeUnshareAt = false);

        void RemoveUnShareAt();

        void ShowShareForm();

        void EmailShareLink(bool startDefaultClientMailProcess = true);

        void CopyLink();

        void OpenSharedLink();

        void ReportUserAction(string actionName, bool success, string errorDetails, double time);
    }
}
