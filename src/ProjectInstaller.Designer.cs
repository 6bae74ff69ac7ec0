namespace ralteNex
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ralteNexProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.ralteNexInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // ralteNexProcessInstaller
            // 
            this.ralteNexProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.ralteNexProcessInstaller.Password = null;
            this.ralteNexProcessInstaller.Username = null;
            this.ralteNexProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.ralteNexProcessInstaller_AfterInstall);
            // 
            // ralteNexInstaller
            // 
            this.ralteNexInstaller.ServiceName = "ralteNex";
            this.ralteNexInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.ralteNexInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.ralteNexProcessInstaller,
            this.ralteNexInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller ralteNexProcessInstaller;
        private System.ServiceProcess.ServiceInstaller ralteNexInstaller;
    }
}
