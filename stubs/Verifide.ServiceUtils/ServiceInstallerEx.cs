// Stand-in for Verifide.ServiceUtils (ServiceInstallerEx): the real library writes the
// service's recovery settings into the Windows service manager, which this machine has not.
// It only holds the settings that ProjectInstaller.cs gives it.
using System.Collections.Generic;
using System.ServiceProcess;

namespace Verifide.ServiceUtils
{
    public enum RecoverAction
    {
        RestartService
    }

    public class FailureAction
    {
        public FailureAction(RecoverAction actionType, int actionDelay)
        {
            Type = actionType;
            Delay = actionDelay;
        }

        public RecoverAction Type { get; private set; }

        public int Delay { get; private set; }
    }

    public class ServiceInstallerEx : ServiceInstaller
    {
        public string FailRunCommand { get; set; }

        public int FailCountResetTime { get; set; }

        public string FailRebootMsg { get; set; }

        public List<FailureAction> FailureActions = new List<FailureAction>();

        public bool StartOnInstall { get; set; }
    }
}
