using System;
using System.Collections.Generic;

namespace UpgradeService
{
    /// <summary>
    /// Data parsed from the newest installer log. LastWriteTime identifies which log it came from.
    /// </summary>
    public class PreviousInstallationInfo
    {
        public DateTime LastWriteTime;
        public int ExitCode;
        public List<string> FailedActions;

        public InstallationType Type;

        public enum InstallationType
        {
            Unknown,
            Installation,
            Reconfiguration
        }
    }
}
