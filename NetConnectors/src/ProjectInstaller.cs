/*
 * Sets up installation of the connector as a Windows service. InitializeComponent creates a
 * process installer and a service installer and adds both to Installers, which the install run
 * then processes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Newtonsoft.Json;
using NetConnectors.Helpers;
using ConfigManager;
using SharedModels;
using LogCmdlet;
using LogCmdlet.API;
using LogCmdlet.API.Interfaces;
using SharedModels.Enums;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using SharedModels.Providers;

namespace NetConnectors
{
    /// <summary>
    /// RunInstaller lets installutil find this class and register the service under the name set
    /// below.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Private fields

        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller ConnectorServiceProcessInstaller;
        private ServiceInstaller ConnectorServiceInstaller;

        #endregion

        #region Constructors 

        public ProjectInstaller()
        {
            // The installers must exist before the install run reads Installers, so they are
            // created in the constructor.
            InitializeComponent();
        }

        #endregion

        #region Protected
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Username and Password stay null with the process installer's default User account, so
        /// credentials are requested when the service is installed.
        /// </summary>
        private void InitializeComponent()
        {
            this.ConnectorServiceProcessInstaller = new ServiceProcessInstaller();
            this.ConnectorServiceInstaller = new ServiceInstaller();
            // 
            // ConnectorServiceProcessInstaller
            // 
            this.ConnectorServiceProcessInstaller.Password = null;
            this.ConnectorServiceProcessInstaller.Username = null;
            // 
            // ConnectorServiceInstaller
            // 
            this.ConnectorServiceInstaller.ServiceName = "LorneTix Connector Service";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
                this.ConnectorServiceProcessInstaller,
                this.ConnectorServiceInstaller});
        }

        #endregion
    }
}
