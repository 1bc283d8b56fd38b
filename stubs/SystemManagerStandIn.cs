// Stand-in for the native dcf_sysmgr COM server, which these machines cannot have (no COM on
// Linux). It keeps the system's and the processes' states in memory, launches no process, reads
// no config, and raises the events on the sinks advised on its connection point.
namespace dcf_sysmgr.stubs
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    public sealed class SystemManagerStandIn : ICOMSystemManager, IConnectionPointContainer
    {
        class Process
        {
            public COMAppControl ctrl;
            public string proc_cfg_name;
            public int proc_id;
            public PROCESS_STATE state;
        }

        SYSTEM_STATE m_state = SYSTEM_STATE.SS_IDLE;
        string m_systemName = "";
        readonly List<Process> m_procs = new List<Process>();
        readonly Dictionary<int, _ICOMSystemManagerEvents> m_sinks = new Dictionary<int, _ICOMSystemManagerEvents>();
        int m_lastCookie;

        public void startSystem(string system_cfg_name)
        {
            m_systemName = system_cfg_name;
            SetSystemState(SYSTEM_STATE.SS_STARTING);
            SetSystemState(SYSTEM_STATE.SS_RUNNING);
        }

        public void stopSystem()
        {
            SetSystemState(SYSTEM_STATE.SS_SHUTTING_DOWN);
            for (int i = 0; i < m_procs.Count; i++)
            {
                SetProcessState(i, PROCESS_STATE.PS_SHUTDOWN_REQUESTED);
                m_procs[i].ctrl.shutdownApplication(0);
                SetProcessState(i, PROCESS_STATE.PS_STOPPED);
            }
            SetSystemState(SYSTEM_STATE.SS_IDLE);
        }

        public void shutdown()
        {
            if (m_state != SYSTEM_STATE.SS_IDLE)
            {
                stopSystem();
            }
        }

        public void registerApplication(COMAppControl p_app_ctrl, string proc_cfg_name, int process_id)
        {
            m_procs.Add(new Process { ctrl = p_app_ctrl, proc_cfg_name = proc_cfg_name, proc_id = process_id });
            SetProcessState(m_procs.Count - 1, PROCESS_STATE.PS_REGISTERED);
        }

        public void applicationReady(int process_id)
        {
            int index = m_procs.FindIndex(p => p.proc_id == process_id);
            if (index < 0)
            {
                throw new ArgumentException("no process registered with id " + process_id, "process_id");
            }
            SetProcessState(index, PROCESS_STATE.PS_READY);
        }

        public SystemStatus getSystemStatus()
        {
            return new SystemStatus
            {
                state = (__MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0002)m_state,
                state_str = m_state.ToString(),
                system_config_name = m_systemName,
                num_procs = m_procs.Count
            };
        }

        public ProcessStatus getProcessStatus(int process_index)
        {
            if (process_index < 0 || process_index >= m_procs.Count)
            {
                throw new ArgumentOutOfRangeException("process_index", process_index, "no process at this index");
            }
            Process p = m_procs[process_index];
            return new ProcessStatus
            {
                state = (__MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0001)p.state,
                state_str = p.state.ToString(),
                name = p.proc_cfg_name,
                type = "",
                proc_cfg_name = p.proc_cfg_name,
                proc_id = p.proc_id,
                start_command = ""
            };
        }

        public SYSTEM_STATE getSystemState()
        {
            return m_state;
        }

        public string getSystemName()
        {
            return m_systemName;
        }

        void SetSystemState(SYSTEM_STATE state)
        {
            m_state = state;
            foreach (_ICOMSystemManagerEvents sink in new List<_ICOMSystemManagerEvents>(m_sinks.Values))
            {
                sink.systemStatusChanged(state);
            }
        }

        void SetProcessState(int index, PROCESS_STATE state)
        {
            m_procs[index].state = state;
            foreach (_ICOMSystemManagerEvents sink in new List<_ICOMSystemManagerEvents>(m_sinks.Values))
            {
                sink.processStatusChanged(index, state);
            }
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            // Any other interface ID gives null here without an error, unlike a COM server, whose
            // FindConnectionPoint answers CONNECT_E_NOCONNECTION, which the runtime turns into a
            // COMException.
            ppCP = null;
            if (riid == typeof(_ICOMSystemManagerEvents).GUID)
            {
                // A fresh COM object each time: the provider releases the one it got with
                // Marshal.ReleaseComObject, and Mono aborts when a released wrapper is used again.
                IntPtr block = NewConnectionPoint();
                ppCP = (IConnectionPoint)Marshal.GetObjectForIUnknown(block);
                Marshal.Release(block); // the wrapper holds its own references
            }
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            throw new NotImplementedException();
        }

        // The connection point is a COM object made by hand, because Mono's Marshal.ReleaseComObject
        // refuses a managed object: a block of a vtable (IUnknown's and IConnectionPoint's methods),
        // a handle of this stand-in and a reference count. It lives until its last Release, so that
        // a wrapper the provider never released can still be finalized.
        delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr ppv);
        delegate int RefCountFn(IntPtr self);
        delegate int PointerArgFn(IntPtr self, IntPtr arg);
        delegate int AdviseFn(IntPtr self, IntPtr pUnkSink, out int pdwCookie);
        delegate int UnadviseFn(IntPtr self, int dwCookie);

        const int E_NOTIMPL = unchecked((int)0x80004001);
        const int E_NOINTERFACE = unchecked((int)0x80004002);
        const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);
        static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        /// <summary>
        /// GetConnectionInterface and GetConnectionPointContainer answer E_NOTIMPL here, whereas a
        /// COM connection point gives its event interface ID and its container from them.
        /// </summary>
        static readonly PointerArgFn s_notImplemented = (self, arg) => E_NOTIMPL;

        // Static, so that the GC never frees the delegates behind the vtable. GetConnectionInterface,
        // GetConnectionPointContainer and EnumConnections are never called.
        static readonly Delegate[] s_vtableDelegates =
        {
            new QueryInterfaceFn(QueryInterface),
            new RefCountFn(AddRef),
            new RefCountFn(Release),
            s_notImplemented,
            s_notImplemented,
            new AdviseFn(Advise),
            new UnadviseFn(Unadvise),
            s_notImplemented
        };
        static readonly IntPtr s_vtable = NewVtable();

        static IntPtr NewVtable()
        {
            IntPtr vtable = Marshal.AllocHGlobal(IntPtr.Size * s_vtableDelegates.Length);
            for (int i = 0; i < s_vtableDelegates.Length; i++)
            {
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(s_vtableDelegates[i]));
            }
            return vtable;
        }

        IntPtr NewConnectionPoint()
        {
            IntPtr block = Marshal.AllocHGlobal(3 * IntPtr.Size);
            Marshal.WriteIntPtr(block, s_vtable);
            Marshal.WriteIntPtr(block, IntPtr.Size, GCHandle.ToIntPtr(GCHandle.Alloc(this)));
            Marshal.WriteInt32(block, 2 * IntPtr.Size, 1);
            return block;
        }

        static SystemManagerStandIn Owner(IntPtr self)
        {
            return (SystemManagerStandIn)GCHandle.FromIntPtr(Marshal.ReadIntPtr(self, IntPtr.Size)).Target;
        }

        static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr ppv)
        {
            ppv = IntPtr.Zero;
            if (iid != IID_IUnknown && iid != typeof(IConnectionPoint).GUID)
            {
                return E_NOINTERFACE;
            }
            ppv = self;
            AddRef(self);
            return 0;
        }

        static int AddRef(IntPtr self)
        {
            int count = Marshal.ReadInt32(self, 2 * IntPtr.Size) + 1;
            Marshal.WriteInt32(self, 2 * IntPtr.Size, count);
            return count;
        }

        static int Release(IntPtr self)
        {
            int count = Marshal.ReadInt32(self, 2 * IntPtr.Size) - 1;
            Marshal.WriteInt32(self, 2 * IntPtr.Size, count);
            if (count == 0)
            {
                GCHandle.FromIntPtr(Marshal.ReadIntPtr(self, IntPtr.Size)).Free();
                Marshal.FreeHGlobal(self);
            }
            return count;
        }

        static int Advise(IntPtr self, IntPtr pUnkSink, out int pdwCookie)
        {
            // Gives back the provider's own sink object.
            SystemManagerStandIn owner = Owner(self);
            pdwCookie = ++owner.m_lastCookie;
            // The sink is cast without asking whether it supports _ICOMSystemManagerEvents,
            // whereas a COM connection point answers a sink without it with
            // CONNECT_E_CANNOTCONNECT.
            owner.m_sinks.Add(pdwCookie, (_ICOMSystemManagerEvents)Marshal.GetObjectForIUnknown(pUnkSink));
            return 0;
        }

        static int Unadvise(IntPtr self, int dwCookie)
        {
            return Owner(self).m_sinks.Remove(dwCookie) ? 0 : CONNECT_E_NOCONNECTION;
        }
    }
}
