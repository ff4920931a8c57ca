// Stand-in for Topshelf, which no package registry here serves. It has only the members that
// JalvaroService/Program.cs calls, and runs the service in the console: it builds the
// service, starts it, waits for Ctrl+C (SIGINT, caught through Mono.Posix, so that it works with
// or without a terminal) and stops it. Installing it as a Windows service
// needs the Windows service manager, which is not rebuilt.
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    public static class HostFactory
    {
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.Run();
        }
    }

    public class HostConfigurator
    {
        private Action<string> _run;
        private string _serviceName;
        private string _displayName;
        private string _description;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            _run = service.Run;
        }

        /// <summary>
        /// Asks for the account at install time, which the console run has no use for.
        /// </summary>
        public void RunAsPrompt()
        {
        }

        public void SetDescription(string description) => _description = description;

        public void SetDisplayName(string displayName) => _displayName = displayName;

        public void SetServiceName(string serviceName) => _serviceName = serviceName;

        internal void Run()
        {
            Console.WriteLine($"{_displayName} ({_serviceName}): {_description}");
            _run?.Invoke(_serviceName);
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        private Func<string, T> _construct;
        private Action<T> _start;
        private Action<T> _stop;

        public void ConstructUsing(Func<string, T> construct) => _construct = construct;

        public void WhenStarted(Action<T> start) => _start = start;

        public void WhenStopped(Action<T> stop) => _stop = stop;

        internal void Run(string serviceName)
        {
            var service = _construct(serviceName);
            var interrupt = new UnixSignal(Signum.SIGINT);
            _start(service);
            Console.WriteLine($"The {serviceName} service is now running, press Control+C to exit.");
            interrupt.WaitOne();
            Console.WriteLine($"Stopping the {serviceName} service.");
            _stop(service);
        }
    }
}
