/*
 * Hosts the add-in inside Outlook through the VSTO base class, which calls these overrides in
 * turn. Initialize fetches the Outlook Application, publishes the instance through Globals and
 * creates the task pane collection. FinishInitialization then wires the Startup and Shutdown
 * handlers and raises startup, where the other part of the class fills the container. The
 * container and the per-mail manager map are declared here but used by that other part.
 * ThisRibbonCollection gives typed access to the ribbons of a given mail window or main window.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Permissions;
using System.Windows.Forms;
using Box.Backstage;
using Box.Backstage.Managers;
using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.FileSharing.Providers.V2;
using Box.GlobalLibrary;
using CalvaVan.Reporter;
using CalvaVan.Reporter.Metrics;
using CalvaVan.Wrappers.Implementation;
using Box.OutLook_AddIn.Managers;
using Box.OutLook_AddIn.Ribbon;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Newtonsoft.Json;
using RestSharp.Deserializers;
using SimpleInjector;
using Container = SimpleInjector.Container;
using Task = System.Threading.Tasks.Task;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace Box.OutLook_AddIn
{
    /// <summary>
    ///     Add-in root
    /// </summary>
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        /// <summary>
        /// The host Outlook object, null until Initialize runs; the other part of the class hooks
        /// ItemSend and new mail windows on it.
        /// </summary>
        internal Microsoft.Office.Interop.Outlook.Application Application;

        /// <summary>
        /// Created in InitializeControls and disposed in OnShutdown; BeginInitialization and
        /// EndInitialization call into it, so it must exist before data binding starts.
        /// </summary>
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;

        #region Private Members
        /// <summary>
        /// One container per add-in; startup registers every service instance here, and the ribbon
        /// is handed this same object, so its lookups only succeed once startup has registered the
        /// services.
        /// </summary>
        private Container container = new Container();
        /// <summary>
        /// Maps each mail being composed to its single ComposeManager; entries are added when a
        /// compose window opens and removed on send, on close or when a reply's parent mail is
        /// dropped.
        /// </summary>
        private readonly Dictionary<MailItem, ComposeManager> _mailItemToManagerMap =
            new Dictionary<MailItem, ComposeManager>();
        /// <summary>
        /// Type.Missing is the value COM interop takes for an omitted optional argument.
        /// </summary>
        private object missing = Type.Missing;

        #endregion

        #region Constructor

        /// <summary>
        ///     Constructor
        /// </summary>
        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            // Set before Initialize runs, because InitializeControls reads Globals.Factory to
            // build the task pane collection.
            Globals.Factory = factory;
        }
        #endregion        
        
        /// <summary>
        ///     Set up the add-in
        /// </summary>
        
        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            // Must come before Globals.ThisAddIn is published, so code reaching the add-in through
            // Globals finds Application already set.
            this.Application = this.GetHostItem<global::Microsoft.Office.Interop.Outlook.Application>(typeof(global::Microsoft.Office.Interop.Outlook.Application), "Application");
            Globals.ThisAddIn = this;

            // Turns on visual styles before any form is shown, so later dialogs draw with the
            // system theme.
            System.Windows.Forms.Application.EnableVisualStyles();

            // Cached data is restored first, then controls, components and data are set up in that
            // order.
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            // Startup and Shutdown handlers must be attached before OnStartup raises the event;
            // reversed, ThisAddIn_Startup would never run.
            this.InternalStartup();
            this.OnStartup();
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            // Data binding is bracketed by BeginInit and EndInit on both the add-in and its task
            // panes.
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            // With no data host, or a cache not yet initialized, nothing is restored and the
            // method returns quietly.
            if (this.DataHost == null)
                return;
            if (!this.DataHost.IsCacheInitialized)
                return;
            this.DataHost.FillCachedData(this);
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        private void BindToData()
        {
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName)
        {
            // StartCaching, StopCaching, IsCached and NeedsFill each pass the member name straight
            // to DataHost along with this instance.
            this.DataHost.StartCaching(this, MemberName);
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName)
        {
            this.DataHost.StopCaching(this, MemberName);
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName)
        {
            return this.DataHost.IsCached(this, MemberName);
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            // Depends on InitializeControls having created CustomTaskPanes earlier.
            this.CustomTaskPanes.BeginInit();
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            // Ends initialization in the reverse order of BeginInitialization: task panes first,
            // then the add-in itself.
            this.CustomTaskPanes.EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            // The factory stored by the constructor is cast to the general Office factory to
            // create the collection.
            this.CustomTaskPanes = ((Microsoft.Office.Tools.Factory)(global::Box.OutLook_AddIn.Globals.Factory)).CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName)
        {
            return this.DataHost.NeedsFill(this, MemberName);
        }

        [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            // Task panes are disposed before the base shutdown runs.
            this.CustomTaskPanes.Dispose();
            base.OnShutdown();
        }
    }

    /// <summary>
    /// A typed collection of the add-in's ribbons, each reached through the window it belongs to.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed class ThisRibbonCollection
        : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        #region Constructors
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory)
            : base(factory)
        {
        }
        #endregion

        internal ThisRibbonCollection this[Inspector inspector]
        {
            // Returns the ribbons of one mail window.
            get { return this.GetRibbonContextCollection<ThisRibbonCollection>(inspector); }
        }

        internal ThisRibbonCollection this[Explorer explorer]
        {
            // Returns the ribbons of one main Outlook window.
            get { return this.GetRibbonContextCollection<ThisRibbonCollection>(explorer); }
        }
    }
}
