/*
 * Windows service host whose start hook sets process-wide network settings and hands the upgrade
 * work to a separate thread, so OnStart can return to the service control manager promptly.
 */
using System.ComponentModel;
using System.Net;
using System.ServiceProcess;
using System.Threading;

using Box.FileSharing.Providers.V2;
using CalvaVan.Reporter;
using CalvaVan.Wrappers;

namespace UpgradeService
{
    public class Service1 : ServiceBase
    {
        private Thread m_CheckForUpgradesThread;
        private System.ComponentModel.IContainer components;
        
        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Program.ApiKey = "YOUR_API_KEY";

            // Sets the allowed TLS versions for later ServicePointManager-based connections in
            // this process, before the upgrade thread can start any network calls.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // AutoUpgradeController.Run executes on this dedicated thread, and the thread
            // reference is kept in a field.
            this.m_CheckForUpgradesThread = new Thread(AutoUpgradeController.Run);
            this.m_CheckForUpgradesThread.Start();
        }

        protected override void OnStop()
        {
        }

        /// <summary>
        /// Clean up any resurces being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
            
        }
    }
}
