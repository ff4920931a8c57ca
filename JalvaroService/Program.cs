/*
 * Runs JalvaroIntegrationService as a Topshelf-hosted program: Main builds the host, has it
 * construct the service, start it, and block on its stop task when stopping, then sets its names.
 */
using Topshelf;

namespace JalvaroService
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            HostFactory.Run(x =>                                 
            {
                x.Service<JalvaroIntegrationService>(s =>      
                {
                    s.ConstructUsing(name => new JalvaroIntegrationService());
                    s.WhenStarted(tc => tc.Start());        
                    // Wait blocks until the asynchronous stop has finished, so the host does not
                    // report the service stopped early.
                    s.WhenStopped(tc => tc.Stop().Wait()); 
                });
                x.RunAsPrompt();
                x.SetDescription("dnaFusion Jalvaro Driver");
                x.SetDisplayName("dnaFusion Jalvaro Driver");
                x.SetServiceName("PrilaRio.dnaFusion.Jalvaro");
            });
        }
    }
}
