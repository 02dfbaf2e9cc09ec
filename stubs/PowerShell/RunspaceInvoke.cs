// Stands in for System.Management.Automation.RunspaceInvoke (Windows PowerShell), gone from PowerShell 7:
// runs a script as a pipeline on a given runspace and hands back its error records.
using System.Collections;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    public class RunspaceInvoke : IDisposable
    {
        private readonly Runspace runspace;
        private volatile Pipeline running;

        public RunspaceInvoke(Runspace runspace)
        {
            this.runspace = runspace;
        }

        // errors: PSObjects wrapping the ErrorRecords the script wrote.
        public Collection<PSObject> Invoke(string script, IEnumerable input, out IList errors)
        {
            using (Pipeline pipeline = runspace.CreatePipeline(script))
            {
                running = pipeline;
                try
                {
                    Collection<PSObject> result = input == null ? pipeline.Invoke() : pipeline.Invoke(input);
                    if (pipeline.PipelineStateInfo.State == PipelineState.Stopped)
                        throw new PipelineStoppedException();
                    errors = pipeline.Error.NonBlockingRead();
                    return result;
                }
                finally
                {
                    running = null;
                }
            }
        }

        // Stops the pipeline Invoke is running on another thread, if any (it then throws PipelineStoppedException).
        public void Stop()
        {
            running?.Stop();
        }

        public void Dispose()
        {
        }
    }
}
