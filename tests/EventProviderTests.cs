namespace dcf_sysmgr.tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using dcf_sysmgr.stubs;
    using Xunit;
    using static dcf_sysmgr.SYSTEM_STATE;
    using static dcf_sysmgr.PROCESS_STATE;

    public class EventProviderTests
    {
        /// <summary>
        /// Records every exit code it is asked to shut down with, so a test can count the
        /// shutdownApplication calls.
        /// </summary>
        class AppControl : COMAppControl
        {
            public readonly List<short> exitCodes = new List<short>();
            public void shutdownApplication(short exit_code) { exitCodes.Add(exit_code); }
        }

        readonly ICOMSystemManager manager = new SystemManagerStandIn();

        _ICOMSystemManagerEvents_EventProvider NewProvider()
        {
            return new _ICOMSystemManagerEvents_EventProvider(manager);
        }

        [Fact]
        public void Manager_StartsRegistersReportsAndStops()
        {
            var app = new AppControl();
            manager.startSystem("plant_a");
            manager.registerApplication(app, "logger", 4711);
            manager.applicationReady(4711);

            Assert.Equal(SS_RUNNING, manager.getSystemState());
            Assert.Equal("plant_a", manager.getSystemName());
            SystemStatus system = manager.getSystemStatus();
            Assert.Equal(1, system.num_procs);
            Assert.Equal("SS_RUNNING", system.state_str);
            ProcessStatus process = manager.getProcessStatus(0);
            Assert.Equal(__MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0001.PS_READY, process.state);
            Assert.Equal("logger", process.proc_cfg_name);
            Assert.Equal(4711, process.proc_id);
            Assert.ThrowsAny<ArgumentException>(() => manager.getProcessStatus(1));

            manager.stopSystem();
            Assert.Equal(new short[] { 0 }, app.exitCodes);
            Assert.Equal(SS_IDLE, manager.getSystemState());
            // shutdown on an idle system must not call shutdownApplication again, so the list
            // stays at one entry.
            manager.shutdown();
            Assert.Single(app.exitCodes);
        }

        [Fact]
        public void SystemStatusChanged_ReachesEachHandlerUntilItIsRemoved()
        {
            var provider = NewProvider();
            var first = new List<SYSTEM_STATE>();
            var second = new List<SYSTEM_STATE>();
            // Each use of first.Add makes a new delegate, yet the removal below still matches
            // because delegates on the same method and target compare equal.
            provider.add_systemStatusChanged(first.Add);
            provider.add_systemStatusChanged(second.Add);
            manager.startSystem("plant_a");
            Assert.Equal(new[] { SS_STARTING, SS_RUNNING }, first.ToArray());
            Assert.Equal(first, second);

            provider.remove_systemStatusChanged(first.Add);
            manager.stopSystem();
            Assert.Equal(2, first.Count);
            Assert.Equal(new[] { SS_STARTING, SS_RUNNING, SS_SHUTTING_DOWN, SS_IDLE }, second.ToArray());

            provider.remove_systemStatusChanged(second.Add);
            // With no handler left, the start events reach nobody, so second stays at four.
            manager.startSystem("plant_a");
            Assert.Equal(4, second.Count);

            // Adding after all handlers were removed subscribes again: first keeps its two start
            // events and gains the two stop events.
            provider.add_systemStatusChanged(first.Add);
            manager.stopSystem();
            Assert.Equal(new[] { SS_STARTING, SS_RUNNING, SS_SHUTTING_DOWN, SS_IDLE }, first.ToArray());
        }

        [Fact]
        public void ProcessStatusChanged_GetsIndexAndState_AndEachSinkIgnoresTheOtherEvent()
        {
            var provider = NewProvider();
            var processes = new List<Tuple<int, PROCESS_STATE>>();
            var systems = new List<SYSTEM_STATE>();
            _ICOMSystemManagerEvents_processStatusChangedEventHandler handler = (index, state) => processes.Add(Tuple.Create(index, state));
            provider.add_processStatusChanged(handler);
            provider.add_systemStatusChanged(systems.Add);
            manager.startSystem("plant_a");
            manager.registerApplication(new AppControl(), "logger", 101);
            manager.registerApplication(new AppControl(), "controller", 102);
            manager.applicationReady(102);

            // Indices are positions in registration order: logger is 0 and controller is 1, and
            // only controller was made ready.
            Assert.Equal(new[] { Tuple.Create(0, PS_REGISTERED), Tuple.Create(1, PS_REGISTERED), Tuple.Create(1, PS_READY) }, processes);
            // systems holds only the start events, so no process event reached the system handler.
            Assert.Equal(new[] { SS_STARTING, SS_RUNNING }, systems.ToArray());

            provider.remove_processStatusChanged(handler);
            // After the removal, making logger ready adds nothing, so the count stays at the three
            // seen above.
            manager.applicationReady(101);
            Assert.Equal(3, processes.Count);
        }

        [Fact]
        public void HandlerAddedTwice_NeedsTwoRemoves()
        {
            var provider = NewProvider();
            var states = new List<SYSTEM_STATE>();
            provider.add_systemStatusChanged(states.Add);
            // The same handler added twice gets each of startSystem's two events twice: 2 × 2 = 4.
            provider.add_systemStatusChanged(states.Add);
            manager.startSystem("plant_a");
            Assert.Equal(4, states.Count);

            provider.remove_systemStatusChanged(states.Add);
            manager.stopSystem();
            // One remove drops one of the two subscriptions, so stopSystem's two events arrive
            // once each: 4 + 2 = 6.
            Assert.Equal(6, states.Count);

            provider.remove_systemStatusChanged(states.Add);
            manager.startSystem("plant_a");
            // The second remove ends the last subscription, so the count stays at 6.
            Assert.Equal(6, states.Count);
        }

        [Fact]
        public void Dispose_EndsEverySubscription_AndAddingAgainWorks()
        {
            var provider = NewProvider();
            var systems = new List<SYSTEM_STATE>();
            var processes = new List<PROCESS_STATE>();
            provider.add_systemStatusChanged(systems.Add);
            provider.add_processStatusChanged((index, state) => processes.Add(state));
            // Dispose comes before any event, so neither handler receives anything afterwards.
            provider.Dispose();
            manager.startSystem("plant_a");
            manager.registerApplication(new AppControl(), "logger", 101);
            Assert.Empty(systems);
            Assert.Empty(processes);

            // The disposed provider still accepts a new handler and delivers to it.
            provider.add_systemStatusChanged(systems.Add);
            manager.stopSystem();
            Assert.Equal(new[] { SS_SHUTTING_DOWN, SS_IDLE }, systems.ToArray());
        }

        [Fact]
        public void ErrorPaths_LeaveTheProviderAsItWas()
        {
            // The provider refuses a plain object with InvalidCastException.
            Assert.Throws<InvalidCastException>(() => new _ICOMSystemManagerEvents_EventProvider(new object()));

            var provider = NewProvider();
            var states = new List<SYSTEM_STATE>();
            var other = new List<SYSTEM_STATE>();
            // Disposing, removing from a disposed provider, and removing delegates never added (a
            // new lambda, or other.Add with another list as target) must not throw or change what
            // a later add receives.
            provider.Dispose();
            provider.remove_systemStatusChanged(states.Add);
            provider.remove_processStatusChanged((index, state) => { });
            provider.add_systemStatusChanged(states.Add);
            provider.remove_systemStatusChanged(other.Add);
            manager.startSystem("plant_a");
            // Only the handler added after Dispose is subscribed, so it alone gets the two start
            // events.
            Assert.Equal(new[] { SS_STARTING, SS_RUNNING }, states.ToArray());
        }

        [Fact]
        public void MirrorEnums_KeepTheirPartnersValues()
        {
            AssertMirrors(typeof(PROCESS_STATE), typeof(__MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0001));
            AssertMirrors(typeof(SYSTEM_STATE), typeof(__MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0002));
        }

        static void AssertMirrors(Type partner, Type mirror)
        {
            Assert.Equal(Enum.GetNames(partner), Enum.GetNames(mirror));
            // Cast<int> unboxes each value as int, so it throws if either enum has another
            // underlying type.
            Assert.Equal(Enum.GetValues(partner).Cast<int>(), Enum.GetValues(mirror).Cast<int>());
        }
    }
}
