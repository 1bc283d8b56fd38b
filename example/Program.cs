// Runs every job of the library against the stand-in server of stubs/:
//     dotnet run --project example -- SYSTEM_CONFIG PROC_CFG...
namespace dcf_sysmgr.example
{
    using System;
    using dcf_sysmgr.stubs;

    /// <summary>
    /// Application control object handed to registerApplication; when the manager calls
    /// shutdownApplication on it, it only prints the request with the name it was registered under.
    /// </summary>
    class AppControl : COMAppControl
    {
        readonly string m_name;

        public AppControl(string name)
        {
            m_name = name;
        }

        public void shutdownApplication(short exit_code)
        {
            Console.WriteLine("{0}: shutdown requested, exit code {1}", m_name, exit_code);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            // SYSTEM_CONFIG is required; each further argument becomes one registered process.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: example SYSTEM_CONFIG PROC_CFG...");
                return 1;
            }
            ICOMSystemManager manager = new SystemManagerStandIn();
            var events = new _ICOMSystemManagerEvents_EventProvider(manager);
            // Kept in a variable so that remove_processStatusChanged below gets the same delegate;
            // a second lambda with the same body would be a different delegate.
            _ICOMSystemManagerEvents_processStatusChangedEventHandler onProcess =
                (index, state) => Console.WriteLine("event: process {0} is {1}", index, state);
            events.add_systemStatusChanged(state => Console.WriteLine("event: system is {0}", state));
            events.add_processStatusChanged(onProcess);

            manager.startSystem(args[0]);
            for (int i = 1; i < args.Length; i++)
            {
                // Ids start at 1001 so that they match the applicationReady loop below: args "sys
                // a b" register a as 1001 at index 0 and b as 1002 at index 1.
                manager.registerApplication(new AppControl(args[i]), args[i], 1000 + i);
            }
            // A separate loop, so that every PS_REGISTERED event is printed before the first
            // PS_READY.
            for (int i = 1; i < args.Length; i++)
            {
                manager.applicationReady(1000 + i);
            }

            Console.WriteLine("getSystemName: {0}", manager.getSystemName());
            Console.WriteLine("getSystemState: {0}", manager.getSystemState());
            SystemStatus system = manager.getSystemStatus();
            Console.WriteLine("getSystemStatus: state={0} state_str={1} system_config_name={2} num_procs={3}",
                system.state, system.state_str, system.system_config_name, system.num_procs);
            // getProcessStatus takes the index in registration order, from 0 to num_procs - 1, not
            // the process id.
            for (int i = 0; i < system.num_procs; i++)
            {
                ProcessStatus p = manager.getProcessStatus(i);
                Console.WriteLine("getProcessStatus({0}): state={1} state_str={2} name={3} type={4} proc_cfg_name={5} proc_id={6} start_command={7}",
                    i, p.state, p.state_str, p.name, p.type, p.proc_cfg_name, p.proc_id, p.start_command);
            }
            try
            {
                manager.getProcessStatus(system.num_procs);
            }
            catch (Exception e)
            {
                Console.WriteLine("getProcessStatus({0}) refused: {1}", system.num_procs, e.Message);
            }

            // Stopped while the provider is still subscribed, so the shutdown events are printed;
            // shutdown then finds the system in SS_IDLE and does nothing more.
            manager.stopSystem();
            events.remove_processStatusChanged(onProcess);
            events.Dispose();
            manager.shutdown();
            return 0;
        }
    }
}
