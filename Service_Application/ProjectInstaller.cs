namespace Service_Application
{
 using System.Configuration.Install;
 using System.ServiceProcess;
 using System.ComponentModel;
 using Verifide.ServiceUtils;

 /// <summary>
 /// RunInstaller(true) lets the install tool find this class. The service runs as LocalSystem and
 /// starts automatically.
 /// </summary>
 [RunInstallerAttribute(true)]
 public class MyWindowsServiceInstaller: System.Configuration.Install.Installer
 {
  private ServiceProcessInstaller serviceProcessInstaller1;
  private ServiceInstallerEx serviceInstaller1;
  // Required by designer
  private System.ComponentModel.Container components = null;
  
  /// <summary>
  /// ServiceName set in InitializeComponent must equal the name set in Program's constructor.
  /// </summary>
  public MyWindowsServiceInstaller()
  {
   // This call is required by the designer.
   InitializeComponent();

   serviceInstaller1.Description = "This service application retrieve logs from biometric devices.";

   serviceInstaller1.FailRunCommand = "";

   serviceInstaller1.FailCountResetTime = 0;
   serviceInstaller1.FailRebootMsg = "";

   //Setup failure actions
   serviceInstaller1.FailureActions.Add(new FailureAction(RecoverAction.RestartService, 60000)); //Set restart interval to 1 minute
   // Three entries cover the first, the second and any later failure; each one restarts the
   // service after 60000 ms, i.e. one minute. The UDP RESTART command relies on this by ending the
   // process.
   serviceInstaller1.FailureActions.Add(new FailureAction(RecoverAction.RestartService, 60000)); //Set restart interval to 1 minute
   serviceInstaller1.FailureActions.Add(new FailureAction(RecoverAction.RestartService, 60000)); //Set restart interval to 1 minute
   // The service is started as soon as installation finishes.
   serviceInstaller1.StartOnInstall = true;
  }

  protected override void Dispose(bool disposing)
  {
   if (disposing)
   {
    if (components != null)
    {
     components.Dispose();
    }
   }
   base.Dispose(disposing);
  }

  #region Component Designer generated code
  /// <summary>
  /// This method is required for Windows Forms designer support.
  /// Do not change the method contents inside the source code editor. The Forms designer might
  /// not be able to load this method if it was changed manually.
  /// </summary>
  private void InitializeComponent()
  {
   this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
   this.serviceInstaller1 = new Verifide.ServiceUtils.ServiceInstallerEx();
   // 
   // serviceProcessInstaller1
   // 
   this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
   this.serviceProcessInstaller1.Password = null;
   this.serviceProcessInstaller1.Username = null;
   // 
   // serviceInstaller1
   // 
   this.serviceInstaller1.ServiceName = "Biometric Logs Service";
   this.serviceInstaller1.DisplayName = "Biometric Logs Service";
   this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
   this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
   // 
   // MyWindowsServiceInstaller
   // 
    this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

  }
  #endregion

    private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
    {

    }
 }
}
