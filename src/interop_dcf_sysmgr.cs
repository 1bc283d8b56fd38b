/*
 * Declares the .NET view of a COM system manager and the application control objects it works
 * with, so managed code can start and stop a named system configuration, register processes and
 * read system and process status. ICOMSystemManager and ICOMAppControl are dual interfaces, called
 * through the extern methods of COMSystemManagerClass and COMAppControlClass, which the
 * CoClass-marked COMSystemManager and COMAppControl interfaces let a caller create with new.
 * Status comes back as the SystemStatus and ProcessStatus structs, marshaled field by field with
 * BSTR strings. Change notices flow the other way: the manager calls the dispatch-only
 * _ICOMSystemManagerEvents interface, and the event provider subscribes one sink helper per
 * handler through the manager's connection point, guarding its shared state with a monitor on
 * itself.
 */
namespace dcf_sysmgr
{
    using System;    
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;


    /// <summary>
    /// Dual interface: callers may bind through the vtable, where slot order follows declaration
    /// order, or through IDispatch by DispId, so neither the order nor the ids may change unless
    /// the COM side changes with them.
    /// </summary>
    [ComImport, Guid("A59CDE41-729D-4187-8AB5-2F4919000BD1"), TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    public interface ICOMAppControl
    {
        [DispId(1)]
        void shutdownApplication([In] short exit_code);
    }

    /// <summary>
    /// Members number from 0 in declaration order (PS_INIT is 0, PS_STOPPED is 8), and these
    /// integers are what cross COM, so inserting or reordering members changes the meaning of every
    /// value after that point.
    /// </summary>
    [Guid("83A99261-4322-4324-89FF-A9CF4A63A8D0")]
    public enum PROCESS_STATE
    {
        PS_INIT,
        PS_STARTING,
        PS_STARTED,
        PS_REGISTERED,
        PS_READY,
        PS_SHUTDOWN_REQUESTED,
        PS_SHUTDOWN_ACKNOWLEDGED,
        PS_TERMINATE_REQUESTED,
        PS_STOPPED
    }
    /// <summary>
    /// Same members and numbering as PROCESS_STATE; ProcessStatus.state has this type, so comparing
    /// it with PROCESS_STATE values needs a cast, and the two lists must stay in step.
    /// </summary>
    public enum __MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0001
    {
        PS_INIT,
        PS_STARTING,
        PS_STARTED,
        PS_REGISTERED,
        PS_READY,
        PS_SHUTDOWN_REQUESTED,
        PS_SHUTDOWN_ACKNOWLEDGED,
        PS_TERMINATE_REQUESTED,
        PS_STOPPED
    }

    /// <summary>
    /// Sequential layout with 4-byte packing puts fields in declaration order and aligns none past
    /// 4 bytes, so the order here must match the native struct exactly; each BStr field is
    /// converted from a BSTR when the struct is returned.
    /// </summary>
    [Guid("D27621BA-ACF7-48E2-92BA-829D6B56686D"), StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ProcessStatus
    {
        public __MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0001 state;
        [MarshalAs(UnmanagedType.BStr)]
        public string state_str;
        [MarshalAs(UnmanagedType.BStr)]
        public string name;
        [MarshalAs(UnmanagedType.BStr)]
        public string type;
        [MarshalAs(UnmanagedType.BStr)]
        public string proc_cfg_name;
        public int proc_id;
        [MarshalAs(UnmanagedType.BStr)]
        public string start_command;
    }

    /// <summary>
    /// Numbered 0 to 3 in declaration order; the same integers cross COM, so the order is part of
    /// the contract.
    /// </summary>
    [Guid("A1F7E255-54B8-421A-8FDD-2F2D146A068F")]
    public enum SYSTEM_STATE
    {
        SS_IDLE,
        SS_STARTING,
        SS_RUNNING,
        SS_SHUTTING_DOWN
    }
    /// <summary>
    /// Same members and numbering as SYSTEM_STATE; SystemStatus.state uses this type, so the two
    /// must stay in step.
    /// </summary>
    public enum __MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0002
    {
        SS_IDLE,
        SS_STARTING,
        SS_RUNNING,
        SS_SHUTTING_DOWN
    }

    [Guid("BDC3FD5D-AE75-46F4-9C5C-F56957696988"), StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct SystemStatus
    {
        public __MIDL___MIDL_itf_dcf_sysmgr_0000_0001_0002 state;
        [MarshalAs(UnmanagedType.BStr)]
        public string state_str;
        [MarshalAs(UnmanagedType.BStr)]
        public string system_config_name;
        public int num_procs;
    }

    /// <summary>
    /// Methods called on the manager; DispIds 1 to 9 and the declaration order both form the binary
    /// contract.
    /// </summary>
    [ComImport, Guid("3019F879-62DC-4431-8B18-0BD0BAF0D212"), TypeLibType(TypeLibTypeFlags.FDispatchable | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual)]
    public interface ICOMSystemManager
    {
        [DispId(1)]
        void startSystem([In, MarshalAs(UnmanagedType.BStr)] string system_cfg_name);
        
        [DispId(2)]
        void stopSystem();
        
        [DispId(3)]
        void shutdown();
        
        /// <summary>
        /// Hands the manager a control object for the process along with its configuration name and
        /// process id; that object's only method is shutdownApplication.
        /// </summary>
        [DispId(4)]
        void registerApplication([In, MarshalAs(UnmanagedType.Interface)] COMAppControl p_app_ctrl, 
                                 [In, MarshalAs(UnmanagedType.BStr)] string proc_cfg_name, [In] int process_id);
        [DispId(5)]
        SystemStatus getSystemStatus();
        
        /// <summary>
        /// Takes a position in the manager's process list, not the process id that
        /// registerApplication and applicationReady take.
        /// </summary>
        [DispId(6)]
        ProcessStatus getProcessStatus([In] int process_index);
        
        [DispId(7)]
        void applicationReady([In] int process_id);
        
        [DispId(8)]
        [return: ComAliasName("dcf_sysmgr.SYSTEM_STATE")]
        SYSTEM_STATE getSystemState();
        
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getSystemName();
    }
} // dcf_sysmgr
namespace dcf_sysmgr
{
    using System;    
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// Dispatch-only source interface: the manager raises events through IDispatch by DispId 1 or
    /// 2, so a sink's methods are found by id rather than by vtable slot.
    /// </summary>
    [ComImport, Guid("B43169FF-285A-4B64-92AC-62A609898E9A"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface _ICOMSystemManagerEvents
    {
        [DispId(1)]
        void systemStatusChanged([In] [ComAliasName("dcf_sysmgr.SYSTEM_STATE")] dcf_sysmgr.SYSTEM_STATE SYSTEM_STATE);
        
        [DispId(2)]
        void processStatusChanged([In] int process_index, [In] [ComAliasName("dcf_sysmgr.PROCESS_STATE")] dcf_sysmgr.PROCESS_STATE PROCESS_STATE);
    }

    /// <summary>
    /// Handler types stored by the sink helper; ComVisible(false) keeps them out of what COM sees.
    /// </summary>
    [ComVisible(false)]
    public delegate void _ICOMSystemManagerEvents_systemStatusChangedEventHandler([In, ComAliasName("dcf_sysmgr.SYSTEM_STATE")] SYSTEM_STATE SYSTEM_STATE);
    [ComVisible(false)]
    public delegate void _ICOMSystemManagerEvents_processStatusChangedEventHandler([In] int process_index, [In, ComAliasName("dcf_sysmgr.PROCESS_STATE")] PROCESS_STATE PROCESS_STATE);

    /// <summary>
    /// Declares no members; the provider and COMSystemManagerClass both implement it, and handlers
    /// are attached through the provider's add_ and remove_ methods.
    /// </summary>
    interface _ICOMSystemManagerEvents_Event
    {
    }
    /// <summary>
    /// Object handed to Advise for one handler: COM calls these methods when the manager raises an
    /// event, and each forwards to its stored delegate. A sink made by add_systemStatusChanged has
    /// only the system delegate set, so it ignores process events, and the reverse holds for
    /// add_processStatusChanged.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ClassInterface(ClassInterfaceType.None)] 
    public sealed class _ICOMSystemManagerEvents_SinkHelper : _ICOMSystemManagerEvents 
    {
        /// <summary>
        /// Cookie that Advise writes back; remove and Finalize pass it to Unadvise to end this one
        /// sink's subscription.
        /// </summary>
        public int m_dwCookie ; 
        public void systemStatusChanged (SYSTEM_STATE SYSTEM_STATE) 
        {
           // A null delegate means this sink was registered for the other event, or its delegate
           // is not yet assigned, so the call is dropped.
           if (m_systemStatusChangedDelegate != null)
           {
               m_systemStatusChangedDelegate (SYSTEM_STATE) ; 
           }
        }
        public void processStatusChanged (int process_index, PROCESS_STATE PROCESS_STATE) 
        {
           if (m_processStatusChangedDelegate != null)
           {
               m_processStatusChangedDelegate (process_index, PROCESS_STATE) ; 
           }
        }
        public _ICOMSystemManagerEvents_systemStatusChangedEventHandler m_systemStatusChangedDelegate ; 
        public _ICOMSystemManagerEvents_processStatusChangedEventHandler m_processStatusChangedDelegate ; 
        /// <summary>
        /// Only this assembly creates sinks; Advise fills the cookie and the add_ method fills one
        /// delegate afterwards.
        /// </summary>
        internal _ICOMSystemManagerEvents_SinkHelper() 
        {
            m_dwCookie = 0 ; 
            m_systemStatusChangedDelegate = null ; 
            m_processStatusChangedDelegate = null ; 
        }
    }
    sealed partial class _ICOMSystemManagerEvents_EventProvider : _ICOMSystemManagerEvents_Event, IDisposable
    {
        /// <summary>
        /// The manager object passed to the constructor, queried for its connection point on first
        /// use.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Runs from the first add_ and again after the last remove or Dispose has cleared the
        /// connection point. It builds an IID from the byte array, asks the container for that
        /// connection point and starts an empty sink list; a failure surfaces as an exception from
        /// the add_ call before any sink is advised.
        /// </summary>
        private void Init()
        {
            // Guid(byte[]) reads the first three groups little-endian, so the byte order differs
            // from the GUID's written form.
            Guid tmpIID = new Guid(new byte[] {
            0xFF, 
            0x69, 
            0x31, 
            0xB4, 
            0x5A, 
            0x28, 
            0x64, 
            0x4B, 
            0x92, 
            0xAC, 
            0x62, 
            0xA6, 
            0x09, 
            0x89, 
            0x8E, 
            0x9A }) ;
            m_ConnectionPointContainer.FindConnectionPoint(ref tmpIID, 
            out m_ConnectionPoint);
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }
        /// <summary>
        /// One sink per successful add, in add order, for both events together; null before Init
        /// and again after the last remove or Dispose.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Null doubles as the not-initialized flag that add_ checks before calling Init.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Holds the monitor on the provider for the whole add, so Init and the list stay
        /// consistent with concurrent adds and removes. Each call advises a new sink, even for a
        /// handler already added, so adding one handler twice delivers each event to it twice and
        /// takes two removes.
        /// </summary>
        public void add_systemStatusChanged(_ICOMSystemManagerEvents_systemStatusChangedEventHandler eventHandler)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (m_ConnectionPoint == null)
                {
                    Init();
                }
                _ICOMSystemManagerEvents_SinkHelper tmpEventSinkHelper = new _ICOMSystemManagerEvents_SinkHelper();
                // Advise runs before the sink joins the list; if it throws, nothing is added and
                // finally still releases the lock.
                m_ConnectionPoint.Advise(tmpEventSinkHelper, out tmpEventSinkHelper.m_dwCookie);
                // Set after Advise, so an event arriving in between finds a null delegate and is
                // dropped.
                tmpEventSinkHelper.m_systemStatusChangedDelegate = eventHandler;
                m_aEventSinkHelpers.Add(tmpEventSinkHelper);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Removes the first sink whose system delegate equals the handler and unadvises its
        /// cookie; a handler not found, or a call before any add, does nothing. Example: after two
        /// adds the count is 2, so the first remove keeps the connection point; the next sees 1,
        /// releases it and nulls the list, so a later add runs Init again.
        /// </summary>
        public void remove_systemStatusChanged(_ICOMSystemManagerEvents_systemStatusChangedEventHandler eventHandler)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (m_aEventSinkHelpers != null)
                {
                    // Read once before the loop; every path that removes an entry leaves the loop
                    // at once, so shifted indices are never visited.
                    int tmpAdviseCount = m_aEventSinkHelpers.Count;
                    for (int i = 0; i < tmpAdviseCount; i++)
                    {
                        _ICOMSystemManagerEvents_SinkHelper tmpSink = (_ICOMSystemManagerEvents_SinkHelper)m_aEventSinkHelpers[i];
                        // Delegate equality compares target and method, so a different delegate
                        // instance wrapping the same method on the same object matches.
                        if (tmpSink.m_systemStatusChangedDelegate != null && tmpSink.m_systemStatusChangedDelegate.Equals(eventHandler))
                        {
                            m_aEventSinkHelpers.RemoveAt(i);
                            m_ConnectionPoint.Unadvise(tmpSink.m_dwCookie);
                            // The count covers sinks of both events, so any other remaining sink
                            // keeps the connection point alive.
                            if (tmpAdviseCount > 1)
                            {
                                break;
                            }
                            Marshal.ReleaseComObject(m_ConnectionPoint);
                            m_ConnectionPoint = null;
                            m_aEventSinkHelpers = null;
                            break;
                        }
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Same steps as add_systemStatusChanged, but the new sink carries only the process
        /// delegate; both events share one connection point and one sink list.
        /// </summary>
        public void add_processStatusChanged(_ICOMSystemManagerEvents_processStatusChangedEventHandler eventHandler)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (m_ConnectionPoint == null)
                {
                    Init();
                }
                _ICOMSystemManagerEvents_SinkHelper tmpEventSinkHelper = new _ICOMSystemManagerEvents_SinkHelper();
                m_ConnectionPoint.Advise(tmpEventSinkHelper, out tmpEventSinkHelper.m_dwCookie);
                tmpEventSinkHelper.m_processStatusChangedDelegate = eventHandler;
                m_aEventSinkHelpers.Add(tmpEventSinkHelper);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Mirrors remove_systemStatusChanged, matching on the process delegate; the connection
        /// point is released only when the removed sink was the last of either kind.
        /// </summary>
        public void remove_processStatusChanged(_ICOMSystemManagerEvents_processStatusChangedEventHandler eventHandler)
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                if (m_aEventSinkHelpers != null)
                {
                    int tmpAdviseCount = m_aEventSinkHelpers.Count;
                    for (int i = 0; i < tmpAdviseCount; i++)
                    {
                        _ICOMSystemManagerEvents_SinkHelper tmpSink = (_ICOMSystemManagerEvents_SinkHelper)m_aEventSinkHelpers[i];
                        if (tmpSink.m_processStatusChangedDelegate != null && tmpSink.m_processStatusChangedDelegate.Equals(eventHandler))
                        {
                            m_aEventSinkHelpers.RemoveAt(i);
                            m_ConnectionPoint.Unadvise(tmpSink.m_dwCookie);
                            if (tmpAdviseCount > 1)
                            {
                                break;
                            }
                            Marshal.ReleaseComObject(m_ConnectionPoint);
                            m_ConnectionPoint = null;
                            m_aEventSinkHelpers = null;
                            break;
                        }
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
        /// <summary>
        /// Subscribes to nothing yet; the cast throws InvalidCastException if con is not a
        /// connection point container, and no COM call happens until the first add.
        /// </summary>
        public _ICOMSystemManagerEvents_EventProvider(Object con)
        {
            m_ConnectionPointContainer = (IConnectionPointContainer)con;
        }
        /// <summary>
        /// Ends every remaining subscription through Finalize, which takes the lock itself.
        /// </summary>
        public void Dispose()
        {
            Finalize();
            GC.SuppressFinalize(this);
        }
    }
    /// <summary>
    /// The part a caller reaches: nothing in the library creates the provider, so a caller creates
    /// it on the manager object to add and remove its handlers.
    /// </summary>
    public sealed partial class _ICOMSystemManagerEvents_EventProvider
    {
        // Called by Dispose. Ends every subscription and leaves the provider as after the last
        // remove, so that a later add goes through Init again.
        private void Finalize()
        {
            System.Threading.Monitor.Enter(this);
            try
            {
                // A null connection point means nothing is subscribed, either never added or
                // already released by the last remove, so a second Dispose has no effect.
                if (m_ConnectionPoint != null)
                {
                    foreach (_ICOMSystemManagerEvents_SinkHelper tmpSink in m_aEventSinkHelpers)
                    {
                        m_ConnectionPoint.Unadvise(tmpSink.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(m_ConnectionPoint);
                    m_ConnectionPoint = null;
                    m_aEventSinkHelpers = null;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
    }
    /// <summary>
    /// Runtime-callable wrapper for the manager: creating it creates the COM object with this
    /// CLSID, and each extern method forwards to the COM object's matching method.
    /// ComSourceInterfaces names the event interface in a list ended by two null characters.
    /// </summary>
    [ComImport, Guid("4D0D05C5-B6DA-4C03-82B0-0E517A8B65AC"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("dcf_sysmgr._ICOMSystemManagerEvents\0\0")]
    public class COMSystemManagerClass : ICOMSystemManager, COMSystemManager, _ICOMSystemManagerEvents_Event 
    {
        [DispId(1)]
        public virtual extern void startSystem([In, MarshalAs(UnmanagedType.BStr)] string system_cfg_name);
        [DispId(2)]
        public virtual extern void stopSystem();
        [DispId(3)]
        public virtual extern void shutdown();
        [DispId(4)]
        public virtual extern void registerApplication([In, MarshalAs(UnmanagedType.Interface)] dcf_sysmgr.COMAppControl p_app_ctrl, [In, MarshalAs(UnmanagedType.BStr)] string proc_cfg_name, [In] int process_id);
        [DispId(5)]
        public virtual extern SystemStatus getSystemStatus();
        [DispId(6)]
        public virtual extern ProcessStatus getProcessStatus([In] int process_index);
        [DispId(7)]
        public virtual extern void applicationReady([In] int process_id);
        [DispId(8)]
        [return: ComAliasName("dcf_sysmgr.SYSTEM_STATE")]
        public virtual extern   dcf_sysmgr.SYSTEM_STATE getSystemState();
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string getSystemName();
    }

    /// <summary>
    /// Shares ICOMSystemManager's IID and names COMSystemManagerClass as its coclass, so new
    /// COMSystemManager() creates that class and returns this interface.
    /// </summary>
    [ComImport, Guid("3019F879-62DC-4431-8B18-0BD0BAF0D212"), CoClass(typeof(COMSystemManagerClass))]
    public interface COMSystemManager : ICOMSystemManager
    {
    }

    /// <summary>
    /// Same pattern as COMSystemManager: new COMAppControl() creates a COMAppControlClass, which is
    /// the type registerApplication expects.
    /// </summary>
    [ComImport, Guid("A59CDE41-729D-4187-8AB5-2F4919000BD1"), CoClass(typeof(COMAppControlClass))]
    public interface COMAppControl : ICOMAppControl
    {
    }

    /// <summary>
    /// Wrapper for the application control object; its one extern method forwards to the COM
    /// object's shutdownApplication.
    /// </summary>
    [ComImport, Guid("35F5BA30-CB52-436F-9F90-372236441F7D"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None)]
    public class COMAppControlClass : ICOMAppControl, COMAppControl 
    {
        [DispId(1)]
        public virtual extern void shutdownApplication([In] short exit_code);
    }
} // dcf_sysmgr
