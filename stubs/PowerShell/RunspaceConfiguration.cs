// Stands in for System.Management.Automation.Runspaces.RunspaceConfiguration (Windows PowerShell), gone from PowerShell 7:
// a snap-in added by name becomes a module imported when a runspace opens: Modules/<name> beside the application if there,
// else <name> on the module path (PSModulePath). Removing a snap-in that was not added throws, as Windows PowerShell does.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        private readonly List<string> snapIns = new List<string>();

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            // warning is always null, and a snap-in that is not installed fails only when the
            // runspace opens, whereas Windows PowerShell's AddPSSnapIn throws here.
            warning = null;
            if (!snapIns.Contains(name))
                snapIns.Add(name);
        }

        public void RemovePSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (!snapIns.Remove(name))
                throw new PSArgumentException("Cannot remove the Windows PowerShell snap-in " + name + " because it is not loaded.");
        }

        // Lets RunspaceFactory.CreateRunspace(config) and (host, config) bind; a snap-in that cannot be loaded fails Open().
        public static implicit operator InitialSessionState(RunspaceConfiguration config)
        {
            InitialSessionState iss = InitialSessionState.CreateDefault2();
            iss.ImportPSModule(config.snapIns.Select(name => Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Modules", name)) ? Path.Combine(AppContext.BaseDirectory, "Modules", name) : name).ToArray());
            iss.ThrowOnRunspaceOpenError = true;
            return iss;
        }
    }
}
