using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Serialization;

using Feenics.Keep.WebApi.Wrapper;
using Feenics.Keep.WebApi.Model;
using MongoDB.Bson;
using Dranetia.AccessControlIPC;
using Dranetia.AccessControlIPC.Interfaces;
using Dranetia.AccessControlIPC.ACSTypes;
using ACSTypes = Dranetia.AccessControlIPC.ACSTypes;
using VxSdkNet;
using XMLUtilities;
using Newtonsoft.Json;

namespace VxEvents
{
    /// <summary>
    /// Implements IACSServer so that the AccessControlIPCServer created in InitializeACS, which
    /// receives this instance, can call back for system, alarm, user and access-point data, and
    /// IDisposable so that Dispose can stop the worker threads and release the three outside
    /// connections in a fixed order.
    /// </summary>
    class VxEventHandler : IACSServer, IDisposable
    {
        #region private data members 
        private const string AppId = "YOUR_VIDEOXPERT_APP_ID";
        /// <summary>
        /// Device name used by RegisterExternalDevice both when searching the video system's device
        /// list for an existing integration entry and when creating one; a match also requires the
        /// same IP address, the Integration device type and the configured port.
        /// </summary>
        private const string AccessXpert_Module_CommonName = "AccessXpert Event Service";
        /// <summary>
        /// Matched as a substring of EventMap.Direction, not by equality, so a Direction value that
        /// holds both words enables both flows: ProcessAccessXpertEvent checks for this word before
        /// injecting into video, and ProcessVideoXpertEvent checks for it before picking which
        /// event type to acknowledge.
        /// </summary>
        private const string Direction_ToVideo = "Video";
        /// <summary>
        /// Checked with Contains in ProcessVideoXpertEvent before a video situation is published
        /// into the access-control side; a Direction without this word still lets acknowledgements
        /// flow, since that branch does not test it.
        /// </summary>
        private const string Direction_ToAccess = "Access";

        /// <summary>
        /// Live connection to the video system. ForceReconnect replaces it, ConnectVxSystem leaves
        /// it null when login fails, and OnInternalEvent sets it to null when the license grace
        /// period ends; most readers take _vxSystemLock and reach it through GetVxSystem, which
        /// reconnects on demand.
        /// </summary>
        private VXSystem _vxSystem;
        /// <summary>
        /// Cached monitors, data sources and situations from the video system. RefreshDataThread
        /// swaps in new lists on separate timers and ForceReconnect sets all three to null, so
        /// lookups such as GetCamera or GetMonitor can be up to one refresh interval out of date or
        /// find nothing right after a reconnect.
        /// </summary>
        private List<VxSdkNet.Monitor> _monitors;
        private List<DataSource> _datasources;
        private List<Situation> _situations;
        /// <summary>
        /// Situation definitions from configuration that LoadCustomSituations creates or brings up
        /// to date in the video system; null when no custom situations were supplied, in which case
        /// that step is skipped.
        /// </summary>
        private List<CustomSituation> _customSituations;
        /// <summary>
        /// Settings objects passed to the constructor and kept for reconnects, registration and
        /// status text; a null video or access settings object, or an access-control server setting
        /// without an Address, stops the constructor before any connection is made.
        /// </summary>
        private VideoXpertSettings _vxSettings;
        private AccessXpertSettings _axSettings;
        private AccessControlServerSettings _acsSettings;
        private CameraAssociations _cameraAssociations;
        /// <summary>
        /// Configured scripts looked up by Number in ExecuteScript; when null the script thread is
        /// never started, so queued script numbers are never taken off _scriptsToExecute.
        /// </summary>
        private List<Script> _scripts;
        /// <summary>
        /// Rules linking access-control event type keys (ACSEvent) to video situations
        /// (VxSituation), with a Direction and optional run and acknowledgement script lists; every
        /// event path searches it, and a null map makes those searches throw and fall into their
        /// catch blocks.
        /// </summary>
        private List<EventMap> _eventMap;
        /// <summary>
        /// Situation list accepted by the last successful SubscribeToVxEvents call, written under
        /// _subscriptionsLock.
        /// </summary>
        private List<Situation> _subscriptions;
        /// <summary>
        /// Set by ForceReconnect after a successful login and cleared by SubscribeToVxEvents once
        /// the subscription call reports OK; PollEventsThread checks it on every pass.
        /// </summary>
        private bool _needToResubscribe;
        /// <summary>
        /// Subscription list built once by GetSituationListForSubscription and reused for every
        /// later subscription attempt, including those after a reconnect; GetStatus also lists its
        /// entries.
        /// </summary>
        private List<Situation> _subscribeSituations;
        /// <summary>
        /// Cached doors served to IPC callers through GetAccessPointList. Its objects are shared
        /// and changed in place by SetDoorChangeOfState, UpdateAccessPointList and SetDoorState,
        /// and access to the list is guarded by _axDoorLock.
        /// </summary>
        private List<ACSAccessPoint> _accessPointList;
        /// <summary>
        /// Two built-in test alarms created on the first GetAlarmList call made while alarm testing
        /// is enabled; they stay cached after testing is switched off.
        /// </summary>
        private List<ACSAlarm> _alarmList;
        /// <summary>
        /// Toggled by AlarmTest. While true, RefreshDataThread flips a test alarm every 30 seconds
        /// and GetAlarmList returns _alarmList instead of throwing NotImplementedException.
        /// </summary>
        private bool _alarmTestEnabled;
        /// <summary>
        /// Trace verbosity: above 0 logs normal activity, above 1 and above 2 add detail, and above
        /// 3 dumps decoded event data and non-closed door states. SetDebug changes it at run time
        /// and passes it on to the wrapper.
        /// </summary>
        private int _debugLevel;
        private Thread _refreshDataThread;
        private Thread _pollEventsThread;
        private Thread _processEventsThread;
        private Thread _executeScriptsThread;
        /// <summary>
        /// Volatile so the worker loops, which read it on every pass without a lock, see the value
        /// written by Dispose; setting it to true ends the refresh, poll, process and script loops
        /// after their current step.
        /// </summary>
        private volatile bool _stopping;
        private AccessControlIPCServer _ipcServer;
        private FeenicsWrapper _feenicsWrapper;
        private Thread _testDoorThread;
        /// <summary>
        /// Loop flag for TestDoorThread, cleared by DoorTest and Dispose before they Join that
        /// thread.
        /// </summary>
        private bool _testDoorRunning;
        /// <summary>
        /// Makes Dispose run its body once; both the public Dispose and the finalizer set it.
        /// </summary>
        private bool alreadyDisposed;
        /// <summary>
        /// Guards _vxSystem and the monitor, data source and situation caches. Methods here often
        /// take it again while already holding it; C# monitors are re-entrant on the same thread,
        /// so these nested locks succeed at once.
        /// </summary>
        private object _vxSystemLock = new object();
        /// <summary>
        /// Guards _accessPointList between RefreshDataThread, the event processing thread and IPC
        /// callers.
        /// </summary>
        private object _axDoorLock = new object();
        private string _systemID = string.Empty;
        /// <summary>
        /// Access-side event type keys to subscribe to, filled once at the start of
        /// PollEventsThread from _eventMap and two well-known event types, without duplicates.
        /// </summary>
        private List<string> _eventKeysToPoll = new List<string>();
        /// <summary>
        /// Key of the access-side acknowledgement event type; events with this key are routed to
        /// ProcessAccessXpertAcknowledgement instead of the normal mapping.
        /// </summary>
        private string _alarmAcknowledgementEventKey = string.Empty;
        /// <summary>
        /// Key of the hardware status event type; events with this key are treated as door state
        /// changes in ProcessAccessXpertEvent.
        /// </summary>
        private string _mercuryServiceEventKey = string.Empty;
        /// <summary>
        /// Key of the event type this integration publishes into the access side for video
        /// situations, set in InitializeFeenics after a successful login and empty otherwise;
        /// acknowledgements from video need it.
        /// </summary>
        private string _vxEventKey = string.Empty;
        private object _subscriptionsLock = new object();
        /// <summary>
        /// First subscription attempt is held back 5 seconds after construction; ForceReconnect
        /// later resets this to 3 seconds after each successful connect.
        /// </summary>
        private DateTime _nextSubscriptionTime = DateTime.Now + new TimeSpan( 0, 0, 5 );
        /// <summary>
        /// Hand-off queues between threads: PollEventsThread fills the access-side queue,
        /// OnVxSystemEvent fills the video queue, and ProcessEventsThread is the single consumer of
        /// both. The script queue is filled during processing and drained by ExecuteScriptsThread.
        /// </summary>
        private ConcurrentQueue<EventMessageData> _accessXpertEventQueue = new ConcurrentQueue<EventMessageData>();
        private ConcurrentQueue<VxSdkNet.Event> _matchedVxEvents = new ConcurrentQueue<VxSdkNet.Event>();
        private ConcurrentQueue<string> _scriptsToExecute = new ConcurrentQueue<string>();
        private DateTime _commandDelayUntilTime = DateTime.Now;

        /// <summary>
        /// Order of steps matters: Initialize registers the integration, which sets IntegrationId,
        /// before LoadCustomSituations may need it; the access-side login must succeed before
        /// GetAccessPointList, which otherwise throws IOException; and the threads start last so
        /// they find filled caches. An exception anywhere is logged by the outer catch and leaves
        /// the object partly built, with none of the later steps or threads run.
        /// </summary>
        public VxEventHandler( VideoXpertSettings vxSettings, AccessXpertSettings axSettings, AccessControlServerSettings acsSettings, CustomSituations customSits, EventConfiguration eventConfiguration, CameraAssociations cameraAssociations, Scripts scripts )
        {
            try
            {
                _vxSettings = vxSettings;
                _axSettings = axSettings;
                _acsSettings = acsSettings;
                _cameraAssociations = cameraAssociations;

                // Without a script array _scripts stays null, which later stops the script thread
                // from being created.
                if( scripts != null && scripts.scriptArray != null )
                {
                    _scripts = scripts.scriptArray.ToList();
                }

                // These checks return before _debugLevel is set, so configuration errors are
                // written with Trace.WriteLine rather than through a debug-level check.
                if( _vxSettings == null )
                {
                    Trace.WriteLine( "Configuration Error: VideoXpertSettings" );
                    return;
                }
                if( _axSettings == null )
                {
                    Trace.WriteLine( "Configuration Error: AccessXpertSettings" );
                    return;
                }
                // An empty Address also stops construction here, so InitializeACS is only reached
                // with a configured address.
                if( _acsSettings == null || string.IsNullOrEmpty( _acsSettings.Address ) )
                {
                    Trace.WriteLine( "Configuration Error: AccessControlServerSettings" );
                    return;
                }

                // The debug level comes from the video settings and is later passed to the
                // access-side wrapper as well.
                _debugLevel = _vxSettings.DebugLevel;

                if( customSits != null && customSits.customSituations != null )
                {
                    _customSituations = customSits.customSituations.ToList();
                }

                if( eventConfiguration != null && eventConfiguration.EventMap != null )
                {
                    _eventMap = eventConfiguration.EventMap.ToList();
                }

                // Connects to video, fills the caches and registers the integration device; a
                // failed connection is only logged, and construction continues with empty caches.
                this.Initialize();

                _stopping = false;

                Trace.WriteLineIf( _debugLevel > 0, "Integration host time: " + DateTime.UtcNow.ToString() + " UTC" );

                // Must come before GetAccessPointList, which throws IOException unless the wrapper
                // exists and is logged in.
                this.InitializeFeenics();

                // Caches the doors before the IPC server starts, so the first IPC call gets this
                // list back rather than a fresh build.
                lock( _axDoorLock )
                {
                    _accessPointList = this.GetAccessPointList();
                }

                // Starts listening for IPC callers only after the door list is in place.
                this.InitializeACS();

                // Refresh, poll and process threads are started unconditionally here; each runs
                // until _stopping is set and is joined in Dispose.
                _refreshDataThread = new Thread( this.RefreshDataThread );
                _refreshDataThread.Start();

                _pollEventsThread = new Thread( this.PollEventsThread );
                _pollEventsThread.Start();

                _processEventsThread = new Thread( this.ProcessEventsThread );
                _processEventsThread.Start();

                // The script thread exists only when scripts were configured; Dispose checks it
                // for null before joining.
                if( _scripts != null )
                {
                    _executeScriptsThread = new Thread( this.ExecuteScriptsThread );
                    _executeScriptsThread.Start();
                }

                if( _feenicsWrapper != null )
                {
                    _feenicsWrapper.SetDebugLevel( _debugLevel );
                }
            }
            catch( Exception x )
            {
                Trace.WriteLine( String.Format( "Error Initializing VxEventHandler {0}\n{1}", x.Message, x.StackTrace ) );
            }
        }

        /// <summary>
        /// Runs only if Dispose was not called; with isDisposing false it just marks the object
        /// disposed, so threads and connections are released only through the public Dispose.
        /// </summary>
        ~VxEventHandler()
        {
            Dispose(false);
        }

        /// <summary>
        /// Attached to _vxSystem.InternalEvent by ForceReconnect. On grace-period expiry it
        /// detaches itself, disposes the connection and sets _vxSystem to null under the lock; the
        /// next GetVxSystem call will then try a fresh login through ForceReconnect. Other internal
        /// events are only traced above debug level 2.
        /// </summary>
        public void OnInternalEvent( InternalEvent internalEvent )
        {
            if( internalEvent.Type == InternalEvent.EventType.LicenseGracePeriodExpired )
            {
                Trace.WriteLine( "License Grace period has expired.  The Integration is no longer able to communicate with the VideoXpert system." );

                lock( _vxSystemLock )
                {
                    if( _vxSystem != null )
                    {
                        _vxSystem.InternalEvent -= this.OnInternalEvent;
                        _vxSystem.Dispose();
                        _vxSystem = null;
                    }
                }
            }
            else
            {
                Trace.WriteLineIf( _debugLevel > 2, "VxSDK Internal Event: " + internalEvent.Type.ToString() );
            }
        }
        /// <summary>
        /// Returns the current connection, or triggers ForceReconnect when none exists, which may
        /// return null again if login fails. Callers usually hold _vxSystemLock already; the lock
        /// inside ForceReconnect is re-entered on the same thread without blocking.
        /// </summary>
        private VXSystem GetVxSystem()
        {
            if( _vxSystem == null )
            {
                ForceReconnect();
            }

            return _vxSystem;
        }
        /// <summary>
        /// Tears down any existing connection, drops the monitor, data source and situation caches
        /// so no objects from the old session are used, and logs in again with SSL. After a
        /// successful login it requests a resubscription 3 seconds later, which PollEventsThread
        /// carries out. Exceptions are logged and leave _vxSystem null.
        /// </summary>
        private void ForceReconnect()
        {
            try
            {
                lock( _vxSystemLock )
                {
                    if( _vxSystem != null )
                    {
                        // Detaching the handler before Dispose keeps a disposed connection from
                        // calling back into this instance.
                        _vxSystem.InternalEvent -= this.OnInternalEvent;
                        _vxSystem.Dispose();
                        _vxSystem = null;
                    }

                    // The caches are left null here; RefreshDataThread or Initialize fills them
                    // again, and until then camera and monitor lookups return null.
                    _monitors      = null;
                    _situations    = null;
                    _datasources   = null;

                    // The SDK object is created inside ConnectVxSystem and returned through ref,
                    // so _vxSystem is either a logged-in connection or null after this call.
                    if( this.ConnectVxSystem( ref _vxSystem,
                                              _vxSettings.GetUsername(),
                                              _vxSettings.GetPassword(),
                                              _vxSettings.VxCoreAddress,
                                              _vxSettings.VxCorePort,
                                              true ) )
                    {
                        _vxSystem.InternalEvent += this.OnInternalEvent;
                        // The subscription itself is deferred to PollEventsThread rather than done
                        // here while the lock is held.
                        _needToResubscribe = true;
                        _nextSubscriptionTime = DateTime.Now.AddSeconds( 3 );
                    }
                }
            }
            catch( Exception x )
            {
                Trace.WriteLine( "Exception while attempting to connect to Vx: " + x.Message );
            }
        }
        /// <summary>
        /// Runs once from the constructor: gets a connection, fills the three caches straight from
        /// it, registers this integration as an external device and then creates or updates the
        /// configured custom situations. The steps share one lock, so no refresh can swap a cache
        /// in the middle.
        /// </summary>
        private void Initialize()
        {
            lock( _vxSystemLock )
            {
                VXSystem vxSystem = this.GetVxSystem();
                if( vxSystem == null )
                {
                    Trace.WriteLine( "Failed to connect to VideoXpert system at "  + _vxSettings.VxCoreAddress );
                    return;
                }

                // These assignments run only after a successful connection; on failure the method
                // returns early and the caches stay null until RefreshDataThread fills them.
                _monitors    = vxSystem.Monitors;
                _datasources = vxSystem.DataSources;
                _situations  = vxSystem.Situations;

                // Sets _vxSettings.IntegrationId, which LoadCustomSituations and every injected
                // event use as source device id.
                this.RegisterExternalDevice( AccessXpert_Module_CommonName );

                this.LoadCustomSituations();
            }
        }
        /// <summary>
        /// Used to initialize ACS Connection
        /// </summary>
        private void InitializeACS()
        {
            // Disposing any earlier server first keeps a second call from leaving two listeners on
            // the same port.
            if( _ipcServer != null ) { _ipcServer.Dispose(); _ipcServer = null; }
            string address;
            // An empty Address falls back to the first IPv4 address from DNS; from the constructor
            // this branch is not reached, since construction stops earlier without an Address.
            if( string.IsNullOrEmpty( _acsSettings.Address ) )
            {
                address = this.GetIP();
            }
            else
            {
                address = _acsSettings.Address;
            }
            if( _acsSettings != null )
            {
                if( _acsSettings.UseSSL )
                {
                    Trace.WriteLineIf( _debugLevel > 0, "Initializing AccessControlServer " + address + " " + _acsSettings.Port + " SSL active" );
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "Initializing AccessControlServer " + address + " " + _acsSettings.Port );
                }

                // Passes this instance as the IACSServer, so IPC requests are answered by the
                // public interface methods further down.
                _ipcServer = new AccessControlIPCServer( this, address, _acsSettings.Port, _acsSettings.UseSSL );
            }
        }
        /// <summary>
        /// Resolves the host name through DNS and returns the first IPv4 (InterNetwork) address in
        /// the list, or an empty string when there is none. It differs from GetLocalIPv4, which
        /// walks the network interfaces instead.
        /// </summary>
        private string GetIP()
        {
            string localIP = String.Empty;

            foreach( IPAddress ip in Dns.GetHostEntry( Dns.GetHostName() ).AddressList )
            {
                if( ip.AddressFamily == AddressFamily.InterNetwork )
                {
                    localIP = ip.ToString();
                    break;
                }
            }
            return localIP;
        }
        /// <summary>
        /// Creates the access-side wrapper, logs the server's system information, then logs in.
        /// After a successful login it makes sure the event type used for publishing video
        /// situations exists and stores its key in _vxEventKey; when login or creation fails
        /// _vxEventKey stays empty, and acknowledgements from video cannot be matched later.
        /// </summary>
        private void InitializeFeenics()
        {
            _feenicsWrapper = new FeenicsWrapper( _axSettings.HostUrl, _axSettings.InstanceName );
            string keepInfo = _feenicsWrapper.GetSysInfo();
            Trace.WriteLineIf( _debugLevel > 0, "KeepInfo: \r\nHostUrl: " + _axSettings.HostUrl + "\r\n" + keepInfo );

            if( _feenicsWrapper.Login( _axSettings.GetUsername(), _axSettings.GetPassword() ) )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Logged into " + _axSettings.HostUrl );

                if( _feenicsWrapper.CreateVideoXpertEvent() )
                {
                    _vxEventKey = _feenicsWrapper.GetEventKey( FeenicsWrapper.VideoXpert_Service_CommonName, FeenicsWrapper.VideoXpert_Event_CommonName );
                    Trace.WriteLineIf( _debugLevel > 0, "VideoXpert Event created or exists in AccessXpert.  Key: " + _vxEventKey );
                }
            }
            else
            {
                Trace.WriteLineIf( _debugLevel > 0, "Failed to Log into " + _axSettings.HostUrl );
            }
        }
        /// <summary>
        /// Finds or creates this integration's device entry in the video system and stores its Id
        /// in _vxSettings.IntegrationId. A match needs the same IP, the Integration type, the given
        /// name and the configured port; an entry with port 0 is also accepted and updated. For
        /// example, with Port 8443 configured and an existing entry at port 0, that entry's Port
        /// becomes 8443. Otherwise a new device is added and the list read again to learn its Id.
        /// </summary>
        private void RegisterExternalDevice( string deviceName )
        {
            int port = 0;

            // The interface address found here is replaced by the configured Address when one
            // exists, so the address searched for matches what AddExternalDevice registers.
            String localIP = GetLocalIPv4();

            if( _acsSettings != null )
            {
                port = _acsSettings.Port;

                if( !string.IsNullOrEmpty( _acsSettings.Address ) )
                {
                    localIP = _acsSettings.Address;
                }
            }
 
            lock( _vxSystemLock )
            {
                VXSystem vxSystem = this.GetVxSystem();
                if( vxSystem != null )
                {
                    Device device = null;
                    // Any exception while reading the device list is swallowed and leaves device
                    // null, which sends the code down the registration path.
                    try 
                    { 
                        List<Device> deviceList = vxSystem.Devices;
                        if( deviceList != null )
                        {
                            device = deviceList.Find( x => x.Ip == localIP
                                                        && x.Type == Device.Types.Integration
                                                        && x.Name == deviceName
                                                        && x.Port == port );
                            if( device == null )
                            {
                                // Second search for an entry recorded with port 0.
                                device = deviceList.Find( x => x.Ip == localIP
                                                            && x.Type == Device.Types.Integration
                                                            && x.Name == deviceName
                                                            && x.Port == 0 );  // Port may have changed since core needs port on creation
                                if( device != null )
                                {
                                    Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Integration device found, Changing integration port to: " + port );
                                    // A configured port of 0 is not written back, so the entry
                                    // keeps port 0.
                                    if( port != 0 )
                                    {
                                        device.Port = port;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    // No existing entry: register a new one.
                    if( device == null )
                    {
                        Results.Value result = AddExternalDevice( deviceName, localIP );
                        if( result == Results.Value.OK )
                        {
                            try 
                            { 
                                // AddDevice returns only a result code, so the list is fetched
                                // again to find the new entry and its Id.
                                List<Device> deviceList = vxSystem.Devices;
                                if( deviceList != null )
                                {
                                    device = deviceList.Find( x => x.Ip == localIP
                                                                && x.Type == Device.Types.Integration
                                                                && x.Name == deviceName
                                                                && x.Port == port );
                                }
                            }
                            catch( Exception x )
                            {
                                Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Exception in GetDevices: " + x.Message );
                            }

                            // IntegrationId stays unset when the new entry cannot be found, and
                            // events injected later carry that unset value.
                            if( device != null )
                            {
                                _vxSettings.IntegrationId = device.Id;
                                Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Integration registered with Vx: " + device.Name + " : " + device.Id );
                            }
                            else
                            {
                                Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " ERROR: unable to retrieve integrationId from core after registration." );
                            }

                            return;
                        }
                        else
                        {
                            Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Failed to register Integration with Vx, return from AddDevice: " + result );
                        }
                    }
                    else
                    {
                        // Existing entry: take its Id and, if the stored version text differs from
                        // this assembly's version, assign the new one.
                        _vxSettings.IntegrationId = device.Id;

                        string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        if( device.Version != version )
                        {
                            device.Version = version;
                        }

                        Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Integration already registered with Vx: " + device.Name + " : " + device.Id );
                    }
                }
            }
        }

        /// <summary>
        /// Builds the NewDevice record with this assembly's version, the configured port when
        /// settings exist, the given IP and auto-commissioning on, then adds it through the current
        /// connection. Returns UnknownError when there is no connection, otherwise the SDK's result
        /// code.
        /// </summary>
        private Results.Value AddExternalDevice( string deviceName, string localIP )
        {
            Results.Value result = Results.Value.UnknownError;

            NewDevice integration = new NewDevice();
            integration.Name = deviceName;
            integration.Model = "VX-SKU-ACCESSXPERT";
            integration.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if( _acsSettings != null )
            {
                integration.Port = _acsSettings.Port;
            }
            integration.Ip = localIP;
            integration.ShouldAutoCommission = true;
            integration.Type = Device.Types.Integration;

            lock( _vxSystemLock )
            {
                VXSystem vxSystem = GetVxSystem();
                if( vxSystem != null )
                {
                    result = vxSystem.AddDevice( integration );
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of the first interface that is up and has a
        /// gateway, or an empty string. Interfaces without a gateway are skipped, so a host whose
        /// only up adapters lack gateways yields an empty string.
        /// </summary>
        private string GetLocalIPv4()
        {
            string output = "";
            foreach( NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces().Where( i => i.OperationalStatus == OperationalStatus.Up ) )
            {
                if( item.GetIPProperties().GatewayAddresses.FirstOrDefault() != null )
                {
                    foreach( UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses )
                    {
                        if( ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork )
                        {
                            output = ip.Address.ToString();
                            break;
                        }
                    }

                    // Stops at the first interface that produced an address; otherwise the search
                    // moves on to the next gateway-bearing interface.
                    if( !string.IsNullOrEmpty( output ) )
                    {
                        break;
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// For each configured custom situation, finds the video situation with the same Type. A
        /// missing one is added; an existing one has each differing field assigned from
        /// configuration. A changed source device is handled by deleting and re-adding the
        /// situation. When anything was added, changed or replaced, the situation cache is reloaded
        /// so later lookups by Type see the new objects.
        /// </summary>
        private void LoadCustomSituations()
        {
            Trace.WriteLineIf( _debugLevel > 0, "Loading custom situations" );
            if( _customSituations == null ) { return; }

            lock( _vxSystemLock )
            {
                VXSystem vxSystem = GetVxSystem();
                if( vxSystem == null ) { return; }

                bool needSituationReload = false;

                foreach( CustomSituation custSit in _customSituations )
                {
                    Situation sit = null;
                    // Find throws when _situations is null; the catch leaves sit null, so the
                    // situation goes down the add path.
                    try
                    {
                        sit = _situations.Find( x => x.Type == custSit.SituationType );
                    }
                    catch
                    {
                    }

                    if( sit == null )
                    {
                        // A failed add is logged and the loop continues with the next configured
                        // situation.
                        if( AddSituation( custSit ) )
                        {
                            Trace.WriteLineIf( _debugLevel > 0, "Added custom situation: " + custSit.SituationType );
                            needSituationReload = true;
                        }
                        else
                        {
                            Trace.WriteLineIf( _debugLevel > 0, "Loading custom situations: Add failed.  Possibly requires higher permissions." );
                        }
                    }
                    else
                    {
                        // Each comparison below sets changed only when the value differs, so a
                        // situation already matching configuration causes no reload.
                        bool changed = false;
                        if( custSit.AckNeeded != sit.IsAckNeeded )
                        {
                            sit.IsAckNeeded = custSit.AckNeeded;
                            changed = true;
                        }
                        if( custSit.AutoAcknowledge != sit.AutoAcknowledge )
                        {
                            sit.AutoAcknowledge = custSit.AutoAcknowledge;
                            changed = true;
                        }
                        if( custSit.Audible != sit.ShouldAudiblyNotify )
                        {
                            sit.ShouldAudiblyNotify = custSit.Audible;
                            changed = true;
                        }
                        if( custSit.DisplayBanner != sit.ShouldPopupBanner )
                        {
                            sit.ShouldPopupBanner = custSit.DisplayBanner;
                            changed = true;
                        }
                        if( custSit.ExpandBanner != sit.ShouldExpandBanner )
                        {
                            sit.ShouldExpandBanner = custSit.ExpandBanner;
                            changed = true;
                        }
                        if( custSit.Log != sit.ShouldLog )
                        {
                            sit.ShouldLog = custSit.Log;
                            changed = true;
                        }
                        if( custSit.Name != sit.Name )
                        {
                            sit.Name = custSit.Name;
                            changed = true;
                        }
                        if( custSit.Notify != sit.ShouldNotify )
                        {
                            sit.ShouldNotify = custSit.Notify;
                            changed = true;
                        }
                        if( custSit.Severity != sit.Severity )
                        {
                            sit.Severity = custSit.Severity;
                            changed = true;
                        }
                        if( !String.IsNullOrEmpty( custSit.SourceDeviceId ) )
                        {
                            // The placeholder is replaced on the configuration object itself, so
                            // later runs compare against the real integration id.
                            if( custSit.SourceDeviceId == "USE_INTEGRATION_ID" )
                            {
                                custSit.SourceDeviceId = _vxSettings.IntegrationId;
                            }
                            // The source device is not assigned in place; the old situation is
                            // deleted and a new one created with the configured values.
                            if( custSit.SourceDeviceId != sit.SourceDeviceId )
                            {
                                vxSystem.DeleteSituation( sit );
                                AddSituation( custSit );
                                needSituationReload = true;
                            }
                        }
                        // Only compared when configuration gives snooze intervals;
                        // CompareSnoozeIntervals decides equality and GetSnoozeIntervals supplies
                        // the value assigned on a change.
                        if( !String.IsNullOrEmpty( custSit.SnoozeIntervals ) && !custSit.CompareSnoozeIntervals( sit.SnoozeIntervals ) )
                        {
                            sit.SnoozeIntervals = custSit.GetSnoozeIntervals();
                            changed = true;
                        }

                        if( changed )
                        {
                            Trace.WriteLineIf( _debugLevel > 0, "Modified custom situation: " + sit.Type );
                            needSituationReload = true;
                        }
                    }
                }

                // The reload replaces the cache with a fresh list from the connection, dropping
                // references to the old one first.
                if( needSituationReload )
                {
                    if( _situations != null )
                    {
                        _situations = null;
                        GC.Collect();  // Help to ensure memory not bloated
                    }
                    _situations = _vxSystem.Situations;
                }
            }
        }

        /// <summary>
        /// Builds a NewSituation from the configured fields and adds it through the current
        /// connection. The source device id "USE_INTEGRATION_ID" resolves to
        /// _vxSettings.IntegrationId, other values are used as given, and an empty one is left
        /// unset. Returns true only when the SDK reports OK; false when there is no connection.
        /// </summary>
        private bool AddSituation( CustomSituation custSit )
        {
            bool situationAdded = false;
            lock( _vxSystemLock )
            {
                VXSystem vxSystem = GetVxSystem();
                if( vxSystem == null ) { return false; }

                NewSituation situation = new NewSituation();
                situation.IsAckNeeded = custSit.AckNeeded;
                situation.ShouldAudiblyNotify = custSit.Audible;
                situation.AutoAcknowledge = custSit.AutoAcknowledge;
                situation.ShouldPopupBanner = custSit.DisplayBanner;
                situation.ShouldExpandBanner = custSit.ExpandBanner;
                situation.ShouldLog = custSit.Log;
                situation.Name = custSit.Name;
                situation.ShouldNotify = custSit.Notify;
                situation.Severity = custSit.Severity;
                if( !String.IsNullOrEmpty( custSit.SourceDeviceId ) )
                {
                    if( custSit.SourceDeviceId == "USE_INTEGRATION_ID" )
                    {
                        situation.SourceDeviceId = _vxSettings.IntegrationId;
                    }
                    else
                    {
                        situation.SourceDeviceId = custSit.SourceDeviceId;
                    }
                }
                if( !String.IsNullOrEmpty( custSit.SnoozeIntervals ) )
                {
                    situation.SnoozeIntervals = custSit.GetSnoozeIntervals();
                }
                situation.Type = custSit.SituationType;

                if( vxSystem.AddSituation( situation ) == Results.Value.OK )
                {
                    situationAdded = true;
                }
            }
            return situationAdded;
        }
        /// <summary>
        /// Diagnostic loop started by DoorTest: every 500 ms it flips door 0 between OPENED and
        /// CLOSED through SetDoorState with simpleTest true, which skips injecting a video event.
        /// SetAccessPointState acts only on LOCKED and UNLOCKED, so in practice only the cached
        /// Status changes. Runs until _testDoorRunning is cleared.
        /// </summary>
        private void TestDoorThread()
        {
            int timeBetweenStates = 500;

            ACSAccessPointStatus door0State = ACSAccessPointStatus.OPENED;

            while( _testDoorRunning )
            {
                Thread.Sleep( timeBetweenStates );

                if( door0State == ACSAccessPointStatus.OPENED )
                {
                    door0State = ACSAccessPointStatus.CLOSED;
                }
                else
                {
                    door0State = ACSAccessPointStatus.OPENED;
                }
                this.SetDoorState( 0, door0State, true );
            }
        }

        /// <summary>
        /// Wakes every 100 ms and runs each housekeeping task whose deadline has passed: monitor,
        /// data source and situation reloads, a connection check, a door resync and, when enabled,
        /// the alarm test. Each task sets its next deadline from the time it finishes, so a slow
        /// task pushes only its own schedule back.
        /// </summary>
        private void RefreshDataThread()
        {
            // The other constants are in seconds and become the TimeSpan intervals below.
            const int sleepTime           = 100; // 0.1 seconds

            const int monitorRefreshTime  = 180; // 3.0 minutes
            const int dataSourceRefreshTime = 240; // 4.0 minutes
            const int situationRefreshTime = 1800; // 30.0 minutes
            const int testConnectionTime  = 120; // 2.0 minutes
            const int alarmTestTime       = 30;  // 0.5 minutes

            TimeSpan monitorInterval      = new TimeSpan( 0, 0, monitorRefreshTime );
            TimeSpan dataSourceInterval   = new TimeSpan( 0, 0, dataSourceRefreshTime );
            TimeSpan situationInterval    = new TimeSpan( 0, 0, situationRefreshTime );
            TimeSpan connectInterval      = new TimeSpan( 0, 0, testConnectionTime );
            TimeSpan alarmTestInterval    = new TimeSpan( 0, 0, alarmTestTime );

            DateTime nextMonitorRefresh     = DateTime.Now + monitorInterval;
            DateTime nextDataSourceRefresh  = DateTime.Now + dataSourceInterval;
            DateTime nextSituationRefresh   = DateTime.Now + situationInterval;
            DateTime nextConnectionTest     = DateTime.Now + connectInterval;
            // The door resync uses connectInterval, every 2 minutes.
            DateTime nextDoorUpdate         = DateTime.Now + connectInterval;
            DateTime nextAlarmTest          = DateTime.Now + alarmTestInterval;

            int alarmToTest = 0;

            ACSAlarmState alarmState = ACSAlarmState.INACTIVE;

            while( !_stopping )
            {
                Thread.Sleep( sleepTime );
                DateTime now = DateTime.Now;
                // The new list is fetched under the lock and swapped in under a second lock, so
                // readers never see a half-built list.
                if( now > nextMonitorRefresh )
                {
                    Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Refreshing Monitor Data" );

                    List<VxSdkNet.Monitor> monitorList = null;

                    try
                    {
                        lock( _vxSystemLock )
                        {
                            VXSystem vxSystem = this.GetVxSystem();
                            if( vxSystem != null )
                            {
                                monitorList = vxSystem.Monitors;
                            }
                        }
                    }
                    catch
                    {
                    }

                    // A failed fetch leaves monitorList null and keeps the previous cache.
                    if( monitorList != null )
                    {
                        Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Update Monitors " + monitorList.Count );
                        lock( _vxSystemLock )
                        {
                            if( _monitors != null )
                            {
                                _monitors = null;
                                GC.Collect();  // Help to ensure memory not bloated
                            }
                            _monitors = monitorList;
                        }
                    }

                    nextMonitorRefresh = DateTime.Now + monitorInterval;
                }

                if( now > nextDataSourceRefresh )
                {
                    Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Refreshing DataSources" );

                    List<DataSource> dataSourceList = null;

                    try
                    {
                        lock( _vxSystemLock )
                        {
                            VXSystem vxSystem = this.GetVxSystem();
                            // Re-entering the same lock on this thread succeeds at once. When
                            // GetVxSystem returns null, reading DataSources throws, the bare catch
                            // swallows it and the old cache stays.
                            lock( _vxSystemLock )
                            {
                                dataSourceList = vxSystem.DataSources;
                            }
                        }
                    }
                    catch // Likely exception generated by VxSystem
                    {
                    }

                    if( dataSourceList != null )
                    {
                        Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Update DataSources " + dataSourceList.Count );
                        lock( _vxSystemLock )
                        {
                            if( _datasources != null )
                            {
                                _datasources = null;
                                GC.Collect();  // Help to ensure memory not bloated
                            }
                            _datasources = dataSourceList;
                        }
                    }

                    nextDataSourceRefresh = DateTime.Now + dataSourceInterval;
                }

                // Situations are reloaded only every 30 minutes, much less often than monitors and
                // data sources.
                if( now > nextSituationRefresh )
                {
                    Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Refreshing Situation Data" );

                    List<Situation> situationList = null;

                    try
                    {
                        lock( _vxSystemLock )
                        {
                            VXSystem vxSystem = GetVxSystem();
                            if( vxSystem != null )
                            {
                                situationList = vxSystem.Situations;
                            }
                        }
                    }
                    catch
                    {
                    }

                    if( situationList != null )
                    {
                        Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Update Situations " + situationList.Count );
                        lock( _vxSystemLock )
                        {
                            if( _situations != null )
                            {
                                _situations = null;
                                GC.Collect();  // Help to ensure memory not bloated
                            }
                            _situations = situationList;
                        }

                    }

                    nextSituationRefresh = DateTime.Now + situationInterval;
                }

                // Every 2 minutes, empty or null data source or situation caches are taken as a
                // lost connection. After a forced reconnect the three refresh deadlines are set to
                // now, so the next pass, 100 ms later, reloads all caches.
                if( now > nextConnectionTest )
                {
                    lock( _vxSystemLock )
                    {
                        if( _datasources == null || _datasources.Count == 0 || _situations == null || _situations.Count == 0 )
                        {
                            Trace.WriteLineIf( _debugLevel > 0, "Forcing reconnect to VideoXpert" );
                            this.ForceReconnect();

                            nextMonitorRefresh     = DateTime.Now;
                            nextDataSourceRefresh  = DateTime.Now;
                            nextSituationRefresh   = DateTime.Now;
                        }
                    }

                    nextConnectionTest = DateTime.Now + connectInterval;
                }

                // Reconciles the cached doors with the access side; when no list exists yet it
                // builds one. Exceptions, including IOException when not logged in, are logged and
                // retried at the next 2-minute interval.
                if( now > nextDoorUpdate )
                {
                    try
                    {
                        lock( _axDoorLock )
                        {
                            Trace.WriteLineIf( _debugLevel > 0, "Checking for AccessPoint changes" );
                            if( _accessPointList != null )
                            {
                                this.UpdateAccessPointList();
                            }
                            else
                            {
                                _accessPointList = this.GetAccessPointList();
                            }
                        }
                    }
                    catch( Exception x )
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Exception updating doors " + x.Message );
                    }

                    nextDoorUpdate = DateTime.Now + connectInterval;
                }

                // Alternates between alarm indexes 1 and 0, starting with 1 because the index
                // flips before use. Trace: the second test alarm starts UNACK_ACTIVE, which is not
                // ACTIVE, so the first pass sets it ACTIVE; 30 seconds later the first alarm,
                // INACTIVE, is set ACTIVE; the next pass returns the second alarm to INACTIVE.
                if( _alarmTestEnabled && now > nextAlarmTest )
                {
                    // flip on and off alarms

                    if( alarmToTest == 0 )
                    {
                        alarmToTest = 1;
                    }
                    else
                    {
                        alarmToTest = 0;
                    }

                    // Called only while alarm testing is enabled, so the cached test alarms are
                    // returned rather than NotImplementedException.
                    List<ACSAlarm> alarmList = this.GetAlarmList();
                    if( alarmList != null )
                    {
                        if( alarmList.Count > alarmToTest )
                        {
                            ACSAlarm alarm = alarmList[alarmToTest];
                            if( alarm != null )
                            {
                                if( alarm.State == ACSAlarmState.ACTIVE )
                                {
                                    alarmState = ACSAlarmState.INACTIVE;
                                }
                                else
                                {
                                    alarmState = ACSAlarmState.ACTIVE;
                                }
                                this.SetAlarmState( alarmToTest, alarmState );
                            }
                        }
                    }

                    nextAlarmTest = DateTime.Now + alarmTestInterval;
                }

            } // while !_stopping
        }

        /// <summary>
        /// Used by ProcessVideoXpertEvent: the access-side search window starts twice this value,
        /// 10 seconds, before the situation time.
        /// </summary>
        const int commandDelayTimeSeconds = 5;

        /// <summary>
        /// Collects the access-side event keys to watch, keeps the wrapper subscribed to them, and
        /// every 100 ms moves newly queued events into _accessXpertEventQueue. The same loop also
        /// performs deferred video resubscriptions requested by ForceReconnect, so that work stops
        /// whenever this thread does.
        /// </summary>
        private void PollEventsThread()
        {
            const int sleepTime      = 100; // 0.1 seconds
            const int subscribeTime  = 1;   // 1 second

            TimeSpan subscribeInterval = new TimeSpan( 0, 0, subscribeTime );
            DateTime nextSubscribeCheck = DateTime.Now + subscribeInterval;
            DateTime searchStartPoint = _feenicsWrapper.GetServerTime() - new TimeSpan( 0, 0, 3 );

            // Get keys to AccessXpert events
            if( _eventMap != null )
            {
                // Each distinct non-empty ACSEvent key from the map is watched once, even when
                // several map entries share it.
                foreach( EventMap map in _eventMap )
                {
                    string key = map.ACSEvent;
                    if( !String.IsNullOrEmpty( key ) && !_eventKeysToPoll.Contains( key ) )
                    {
                        _eventKeysToPoll.Add( key );
                    }
                }
            }

            // Acknowledgement and hardware status events are watched even when no map entry names
            // them, because acknowledgements and door states are handled specially.
            _alarmAcknowledgementEventKey   = _feenicsWrapper.GetEventKey( "Keep API", "Alarm Acknowledged" );
            if( !string.IsNullOrEmpty( _alarmAcknowledgementEventKey ) && !_eventKeysToPoll.Contains( _alarmAcknowledgementEventKey ) )
            {
                _eventKeysToPoll.Add( _alarmAcknowledgementEventKey );
            }
            _mercuryServiceEventKey = _feenicsWrapper.GetEventKey( "Mercury Driver Service", "Hardware Status Changed" );
            if( !string.IsNullOrEmpty( _mercuryServiceEventKey ) && !_eventKeysToPoll.Contains( _mercuryServiceEventKey ) )
            {
                _eventKeysToPoll.Add( _mercuryServiceEventKey );
            }

            // With nothing to poll the thread ends; video resubscriptions after a reconnect then
            // never run, since they are driven from this loop.
            if( _eventKeysToPoll.Count() <= 0 )
            {
                Trace.WriteLine( "PollEventsThread Exiting - no valid events to poll." );
                return;
            }

            while( !_stopping )
            {
                Thread.Sleep( sleepTime );

                if( _feenicsWrapper != null )
                {
                    // Subscription is retried on every pass until the wrapper reports it is
                    // subscribed.
                    if( !_feenicsWrapper.IsSubscribed )
                    {
                        _feenicsWrapper.SubscribeEvents( _eventKeysToPoll );
                    }

                    // Events are only copied here; processing happens on ProcessEventsThread so
                    // polling is not held up by slow calls to either system.
                    List<EventMessageData> events = _feenicsWrapper.GetQueuedEvents();
                    if( events != null && events.Count() > 0 )
                    {
                        foreach( EventMessageData evt in events )
                        {
                            _accessXpertEventQueue.Enqueue( evt );
                        }
                    }
                }

                // A failed subscription leaves _needToResubscribe set and _nextSubscriptionTime
                // unchanged, so it is retried on every following pass, about every 100 ms.
                if( _needToResubscribe && DateTime.Now > _nextSubscriptionTime )
                {
                    SubscribeToVxEvents();
                }
            }
        }

        /// <summary>
        /// Single consumer of both event queues. Each pass handles one item, preferring the
        /// access-side queue, and sleeps 50 ms only when both queues are empty; a burst of
        /// access-side events therefore delays video events. Events of each queue are handled in
        /// arrival order.
        /// </summary>
        private void ProcessEventsThread()
        {
            const int sleepTime = 50; // 0.05 second

            while( !_stopping )
            {
                if( !_accessXpertEventQueue.IsEmpty )
                {
                    EventMessageData evt;
                    if( _accessXpertEventQueue.TryDequeue( out evt ) )
                    {
                        ProcessAccessXpertEvent( evt );
                    }
                }
                else if( !_matchedVxEvents.IsEmpty )
                {
                    VxSdkNet.Event situation;
                    if( _matchedVxEvents.TryDequeue( out situation ) )
                    {
                        ProcessVideoXpertEvent( situation );
                    }
                }
                else
                {
                    Thread.Sleep( sleepTime );
                }
            }
        }

        /// <summary>
        /// Runs queued scripts one at a time in queue order, sleeping 50 ms when the queue is
        /// empty; a slow script delays every script queued after it.
        /// </summary>
        private void ExecuteScriptsThread()
        {
            const int sleepTime = 50; // 0.05 second

            while( !_stopping )
            {
                if( !_scriptsToExecute.IsEmpty )
                {
                    string scriptNumber;
                    if( _scriptsToExecute.TryDequeue( out scriptNumber ) )
                    {
                        this.ExecuteScript( scriptNumber );
                    }
                }
                else
                {
                    Thread.Sleep( sleepTime );
                }
            }
        }

        /// <summary>
        /// Splits the entry's RunScripts list on commas and queues each piece as it stands. For
        /// "3,5" it queues "3" and "5"; for "3, 5" the second piece is " 5", which will not equal a
        /// script Number of "5" in ExecuteScript.
        /// </summary>
        private void QueueScriptsForExecution( EventMap eventMap )
        {
            if( !string.IsNullOrEmpty( eventMap.RunScripts ) )
            {
                foreach( string scriptNumber in eventMap.RunScripts.Split( ',' ) )
                {
                    try
                    {
                        _scriptsToExecute.Enqueue( scriptNumber );
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same splitting as QueueScriptsForExecution, but for the AckScripts list, run after an
        /// event is acknowledged on either side. Both feed the one script queue.
        /// </summary>
        private void QueueScriptsForAcknowledgement( EventMap eventMap )
        {
            if( !string.IsNullOrEmpty( eventMap.AckScripts ) )
            {
                foreach( string scriptNumber in eventMap.AckScripts.Split( ',' ) )
                {
                    try
                    {
                        _scriptsToExecute.Enqueue( scriptNumber );
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Handles one access-side event on the processing thread. Acknowledgements go to
        /// ProcessAccessXpertAcknowledgement; other events are matched to every _eventMap entry
        /// with the same ACSEvent key, and entries whose Direction includes the video word inject a
        /// situation and queue their run scripts. Hardware status events also update the cached
        /// door state and fire only the entry for the computed door situation. Exceptions are
        /// logged and the event is dropped.
        /// </summary>
        private void ProcessAccessXpertEvent( EventMessageData eventMessage )
        {
            try
            {
                Trace.WriteLineIf( _debugLevel > 0, "Processing AccessXpert Event: " + eventMessage.MessageLong );
                Trace.WriteLineIf( _debugLevel > 0, "   Key: " + eventMessage.EventTypeKey );
                Trace.WriteLineIf( _debugLevel > 0, "   Occurred: " + eventMessage.OccurredOn.ToString() );
                Trace.WriteLineIf( _debugLevel > 0, "   Published: " + eventMessage.PublishedOn.ToString() );

                // Check for an Acknowledgment
                if( eventMessage.EventTypeKey == _alarmAcknowledgementEventKey )
                {
                    // Acknowledgement events stop here and are not also matched against _eventMap
                    // as ordinary events.
                    this.ProcessAccessXpertAcknowledgement( eventMessage );
                    return;
                }

                // At the highest debug level the event's base64 BSON payload is decoded and its
                // top-level fields, plus the fields inside a "Status" object, are traced; a decode
                // failure is only logged.
                if( _debugLevel > 3 )
                {
                    try
                    {
                        ExpandoObject info = System.Convert.FromBase64String( eventMessage.EventDataBsonBase64 ).FromBson<System.Dynamic.ExpandoObject>();
                        if( info != null )
                        {
                            foreach( KeyValuePair<string, object> kvp in info )
                            {
                                Trace.WriteLine( String.Format( "   {0} - {1}", kvp.Key, kvp.Value ) );

                                if( kvp.Key == "Status" && kvp.Value is ExpandoObject )
                                {
                                    foreach( KeyValuePair<string, object> kvpEmbedded in ( ExpandoObject )kvp.Value )
                                    {
                                        Trace.WriteLine( String.Format( "       {0} - {1}", kvpEmbedded.Key, kvpEmbedded.Value ) );
                                    }
                                }
                            }
                        }
                        else
                        {
                            Trace.WriteLine( "   event data is null" );
                        }
                    }
                    catch
                    {
                        Trace.WriteLine( "ProcessAccessXpertEvent: Exception parsing event data - some items are blank or missing." );
                    }
                }

                List<EventMap> situations = null;
                // FindAll returns an empty list when nothing matches, so the discard branch below
                // is reached only when the throw of a null _eventMap lands in this catch.
                try
                {
                    // Event to situation is one to many
                    situations = _eventMap.FindAll( x => x.ACSEvent == eventMessage.EventTypeKey );
                }
                catch
                {
                    situations = null;
                    Trace.WriteLineIf( _debugLevel > 1, "ProcessAccessXpertEvent: no matching events" );
                }

                if( situations != null )
                {
                    string doorSituationType = "";

                    // Need to take action if this is a door
                    if( eventMessage.EventTypeKey == _mercuryServiceEventKey )
                    {
                        // For hardware status events the door situation type is worked out from
                        // the payload, and the cached door state is brought up to date before any
                        // situation is sent.
                        doorSituationType = GetDoorChangeOfStateSituationType( eventMessage );
                        Trace.WriteLineIf( _debugLevel > 0, "   Door situation type: " + doorSituationType );

                        this.SetDoorChangeOfState( eventMessage );
                    }

                    // A null Direction on an entry throws, and the outer catch then drops the
                    // remaining entries for this event.
                    foreach( EventMap map in situations )
                    {
                        if( map.Direction.Contains( Direction_ToVideo ) )
                        {
                            // For door events only the entry whose situation type equals the
                            // computed one fires. For example, a payload with DoorForcedOpen true
                            // gives "system/access_door_forced", so an entry mapped to
                            // "system/access_door_opened" is skipped; a BYPASS status gives an
                            // empty type and nothing is sent.
                            if( eventMessage.EventTypeKey == _mercuryServiceEventKey )
                            {
                                // Only if this is the door situation
                                if( !String.IsNullOrEmpty( doorSituationType ) && map.VxSituation.Type == doorSituationType )
                                {
                                    this.SendSituationToVx( eventMessage, map.VxSituation.Type, map.VxSituation.properties );
                                    this.QueueScriptsForExecution( map );
                                }
                            }
                            else
                            {
                                this.SendSituationToVx( eventMessage, map.VxSituation.Type, map.VxSituation.properties );
                                this.QueueScriptsForExecution( map ); 
                            }
                        }
                    }
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "   Discarding event: no matching entry in EventMap" );
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception in ProcessAccessXpertEvent: " + x.Message );
            }
        }

        /// <summary>
        /// Builds a NewEvent for the given situation type stamped with the access event's
        /// OccurredOn time and this integration's id, adds reader, extra and camera properties,
        /// packs card, person, controller and camera data into a JSON "_data" property, and passes
        /// it to ForwardEventToVx. The matching OccurredOn time is what
        /// ProcessAccessXpertAcknowledgement later uses to find this event again.
        /// </summary>
        private void SendSituationToVx( EventMessageData eventMessage, string situationType, VxSituationProperty[] extraProperties )
        {
            Trace.WriteLineIf( _debugLevel > 0, "Injecting Situation in Vx: " + situationType );

            string cardString = string.Empty;

            // Decoding happens outside the try, so a bad payload throws back to
            // ProcessAccessXpertEvent, whose catch logs it and skips the event.
            ExpandoObject info = Convert.FromBase64String( eventMessage.EventDataBsonBase64 ).FromBson<System.Dynamic.ExpandoObject>();

            try
            {
                if( info != null )
                {
                    foreach( KeyValuePair<string, object> kvp in info )
                    {
                        // If the key appears more than once, the last value wins.
                        if( kvp.Key == "DisplayedCardNumber" )
                        {
                            cardString = kvp.Value.ToString();
                        }
                    }
                }
            }
            catch
            {
                Trace.WriteLineIf( _debugLevel > 0, "In SendSituationToVx - Exception parsing event data - some items are blank or missing." );
            }

            // Person, controller and reader are looked up from the event through the wrapper; any
            // of them may be null and their fields are then left out.
            PersonInfo person = _feenicsWrapper.GetPersonFromEvent( eventMessage );
            if( person != null ) { Trace.WriteLineIf( _debugLevel > 1, "   Person: " + person.CommonName ); }

            ControllerInfo controller = _feenicsWrapper.GetControllerFromEvent( eventMessage );
            if( controller != null ) { Trace.WriteLineIf( _debugLevel > 1, "   Controller : " + controller.CommonName ); }

            PeripheralInfo reader = _feenicsWrapper.GetReaderFromEvent( eventMessage );
            if( reader != null ) { Trace.WriteLineIf( _debugLevel > 1, "   Reader : " + reader.CommonName ); }

            NewEvent newEvent = new NewEvent();
            newEvent.SituationType = situationType;
            newEvent.GeneratorDeviceId = _vxSettings.IntegrationId;
            newEvent.SourceDeviceId = _vxSettings.IntegrationId;
            // Kept equal to the access event's time so later lookups can match the two events by
            // exact time.
            newEvent.Time = eventMessage.OccurredOn;

            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

            Dictionary<string, string> data = new Dictionary<string, string>();

            // Access point id and name are added only for situation types containing
            // "system/access_" and only when a reader was found.
            if( situationType.Contains( "system/access_" ) && reader != null )
            {
                // Optional data
                properties.Add( new KeyValuePair<string, string>( "access_point_id", reader.Key ) );

                properties.Add( new KeyValuePair<string, string>( "access_point_name", reader.CommonName ) );
            }

            if( extraProperties != null )
            {
                foreach( VxSituationProperty prop in extraProperties )
                {
                    properties.Add( new KeyValuePair<string, string>( prop.Key, prop.Value ) );
                }
            }

            // Cameras come from the configured associations for this event key and reader. The
            // first is stored as "data_source_id" and later ones get a numeric suffix: three
            // cameras give data_source_id, data_source_id_1 and data_source_id_2.
            if( reader != null )
            {
                List<string> associatedCameras = GetCameraAssociations( eventMessage.EventTypeKey, reader.Key );
                if( associatedCameras != null && associatedCameras.Count > 0 )
                {
                    int counter = 0;
                    foreach( string cameraId in associatedCameras )
                    {
                        string cameraIdKey = "data_source_id";
                        if( counter > 0 )
                        {
                            cameraIdKey += "_" + Convert.ToString( counter );
                        }
                        data.Add( cameraIdKey, cameraId );
                        counter++;
                    }
                }
            }

            // alarm_id is added unconditionally, so data is never empty and every injected event
            // carries a "_data" property.
            data.Add( "alarm_id", eventMessage.EventTypeKey );

            if( !string.IsNullOrEmpty( cardString ) )
            {
                data.Add( "card_id", cardString );
            }

            if( person != null )
            {
                data.Add( "user_id", person.Key );
                data.Add( "user_name", person.CommonName );
            }

            if( controller != null )
            {
                data.Add( "controller_id", controller.Key );
            }

            if( data.Count > 0 )
            {
                // Serialized with Newtonsoft.Json as a flat JSON object of string pairs.
                string jsonEncoded = Newtonsoft.Json.JsonConvert.SerializeObject( data );
                properties.Add( new KeyValuePair<string, string>( "_data", jsonEncoded ) );
            }

            if( properties.Count > 0 )
            {
                newEvent.Properties = properties;
            }

            this.ForwardEventToVx( newEvent );
        }

        /// <summary>
        /// Handles an acknowledgement raised on the access side. It reads the acknowledged event's
        /// key from the payload, fetches that original event, picks the map entries for it, and for
        /// each entry searches the video system for an event of the mapped situation type at the
        /// same time, acknowledging it if not yet acknowledged and queuing the entry's
        /// acknowledgement scripts. Failures are logged and the acknowledgement is dropped.
        /// </summary>
        private void ProcessAccessXpertAcknowledgement( EventMessageData eventMessage )
        {
            try
            {
                EventMessageData originalEvent = null;
                // A payload without "EventKey" throws here and lands in the outer catch.
                string originalEventKey = eventMessage.EventDataBsonBase64.ToBsonDocumentFromBase64()["EventKey"].AsString;

                // The original event's address is derived by swapping this event's key for the
                // original key inside its Href. For example, an Href ending in "/events/A" with
                // Key "A" and EventKey "B" becomes one ending in "/events/B". Replace swaps every
                // occurrence of the key.
                string originalHref = eventMessage.Href.Replace( eventMessage.Key, originalEventKey );
                originalEvent = _feenicsWrapper.GetEventMessageByHref( originalHref );
                if( originalEvent == null )
                {
                    Trace.WriteLineIf( _debugLevel > 0, "   Unable to find OriginalEvent of Acknowledgement" );
                    return;
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "   OriginalEvent: " + originalEvent.MessageLong );
                    Trace.WriteLineIf( _debugLevel > 0, "      Key: " + originalEvent.EventTypeKey );
                    Trace.WriteLineIf( _debugLevel > 0, "      Occurred: " + originalEvent.OccurredOn.ToString() );
                    Trace.WriteLineIf( _debugLevel > 0, "      Published: " + originalEvent.PublishedOn.ToString() );
                }

                // Event to acknowledge may drop to a matching situation.
                List<EventMap> matchedSituation = null;

                // An original event this integration published itself maps to entries with no
                // ACSEvent, which are the video-to-access rules; any other event maps to entries
                // whose ACSEvent equals its type key.
                try
                {
                    if( originalEvent.EventTypeKey == _vxEventKey )
                    {
                        matchedSituation = _eventMap.FindAll( x => String.IsNullOrEmpty( x.ACSEvent ) );
                    }
                    else
                    {
                        matchedSituation = _eventMap.FindAll( x => x.ACSEvent == originalEvent.EventTypeKey );
                    }
                }
                catch
                {
                }

                if( matchedSituation != null )
                {
                    foreach( EventMap map in matchedSituation )
                    {
                        // Reads _vxSystem directly, without the lock or GetVxSystem, so no
                        // reconnect is tried here and a missing connection skips every entry
                        // silently.
                        if( _vxSystem != null )
                        {
                            try
                            {
                                DateTime beginTime = originalEvent.OccurredOn;
                                // The search window is 3 seconds from the original time. The "Z"
                                // in the format is a literal suffix; the time is formatted as it
                                // stands, without converting to UTC.
                                DateTime endTime = beginTime.Add( new TimeSpan( 0, 0, 3 ) );
                                int maxResults = 1000;
                                Dictionary<Filters.Value, string> filters = new Dictionary<Filters.Value, string> {{ Filters.Value.SituationType, map.VxSituation.Type },
                                                                                                                   { Filters.Value.BeginTime, beginTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") },
                                                                                                                   { Filters.Value.EndTime, endTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") },
                                                                                                                   { Filters.Value.MaxResults, maxResults.ToString() }
                                                                                                                  };

                                // Exact Time equality works because SendSituationToVx stamped the
                                // injected event with the access event's OccurredOn.
                                VxSdkNet.Event vxEvent = _vxSystem.GetEvents( filters ).Find(x => x.Time == originalEvent.OccurredOn);
                                if( vxEvent != null )
                                {
                                    // Events already acknowledged automatically or by hand are
                                    // left alone and only logged below.
                                    if( vxEvent.AckState != VxSdkNet.Event.AckStates.Auto && vxEvent.AckState != VxSdkNet.Event.AckStates.Manual )
                                    {
                                        if( vxEvent.Acknowledge() == Results.Value.OK ) // Acknowledge the event.
                                        {
                                            Trace.WriteLineIf( _debugLevel > 0, "Acknowledged VideoXpert Situation " + vxEvent.SituationType + " from " + vxEvent.Time.ToString() );
                                            this.QueueScriptsForAcknowledgement( map );
                                        }
                                        // After an acknowledgement attempt, successful or not, the
                                        // loop moves straight on to the next entry and skips the
                                        // logging below.
                                        continue;
                                    }
                                }

                                if( vxEvent == null )
                                {
                                    Trace.WriteLineIf( _debugLevel > 1, "No matching event to Acknowledge found in VideoXpert." );
                                }
                                else
                                {
                                    Trace.WriteLineIf( _debugLevel > 1, "Matched event " + vxEvent.SituationType + " has already been Acknowledged." );
                                }
                            }
                            catch // Event could have been cleared
                            {
                                Trace.WriteLineIf( _debugLevel > 0, "Unable to Acknowledge VideoXpert Situation for " + map.VxSituation.Type + " occurring at " + eventMessage.OccurredOn.ToString() );
                            }
                        }
                    }
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "No matching events to Acknowledge for " + originalEvent.MessageLong + " occurring at " + originalEvent.OccurredOn.ToString() );
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception in ProcessAccessXpertAcknowledgement: " + x.Message );
            }
        }

        /// <summary>
        /// Maps the door status decoded from a hardware status event to a door situation type
        /// string. BYPASS gives an empty string, which makes ProcessAccessXpertEvent send nothing;
        /// UNDEF and other unlisted states give "system/access_door_unknown". An exception also
        /// yields the empty string.
        /// </summary>
        private string GetDoorChangeOfStateSituationType( EventMessageData eventMessage )
        {
            string situationType = "";
            try
            {
                PeripheralInfo reader = _feenicsWrapper.GetReaderFromEvent( eventMessage );
                ACSAccessPointStatus status = GetDoorStatusFromEvent( eventMessage );
                Trace.WriteLineIf( _debugLevel > 2, "Door: " + ( reader == null? null:reader.CommonName ) + " State: " + status.ToString() );

                if( status == ACSAccessPointStatus.BYPASS )
                {
                }
                else if( status == ACSAccessPointStatus.CLOSED )
                {
                    situationType = "system/access_door_closed";
                }
                else if( status == ACSAccessPointStatus.OPENED )
                {
                    situationType = "system/access_door_opened";
                }
                else if( status == ACSAccessPointStatus.FAULTED )
                {
                    situationType = "system/access_door_faulted";
                }
                else if( status == ACSAccessPointStatus.FORCED )
                {
                    situationType = "system/access_door_forced";
                }
                else if( status == ACSAccessPointStatus.LOCKED )
                {
                    situationType = "system/access_door_locked";
                }
                else if( status == ACSAccessPointStatus.PROPPED )
                {
                    situationType = "system/access_door_propped";
                }
                else if( status == ACSAccessPointStatus.UNLOCKED )
                {
                    situationType = "system/access_door_unlocked";
                }
                else
                {
                    situationType = "system/access_door_unknown";
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception in GetDoorChangeOfStateSituationType: " + x.Message );
            }

            return situationType;
        }

        /// <summary>
        /// Updates the Status of the cached door whose Id equals the event's reader key; an unknown
        /// reader or a null reader matches nothing and changes nothing. Runs under _axDoorLock
        /// because RefreshDataThread and IPC callers use the same objects.
        /// </summary>
        private void SetDoorChangeOfState( EventMessageData eventMessage )
        {
            try
            {
                PeripheralInfo reader = _feenicsWrapper.GetReaderFromEvent( eventMessage );
                ACSAccessPointStatus status = GetDoorStatusFromEvent( eventMessage );

                lock( _axDoorLock )
                {
                    ACSAccessPoint acsAccessPoint = _accessPointList.Find( x => x.Id == reader?.Key );
                    if( acsAccessPoint != null )
                    {
                        if( acsAccessPoint.Status != status )
                        {
                            Trace.WriteLineIf( _debugLevel > 2, "Door: " + reader.CommonName + " New State: " + acsAccessPoint.Status.ToString() );
                            acsAccessPoint.Status = status;
                        }
                    }
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception in SetDoorChangeOfState: " + x.Message );
            }
        }

        /// <summary>
        /// Handles one matched video situation on the processing thread. It takes the map entries
        /// for the situation type and acts on the first one, since the loop breaks after it while
        /// the wrapper exists: initial events and new events are published into the access side
        /// when the Direction allows, and already-acknowledged events lead to a search for the
        /// matching access event to acknowledge there.
        /// </summary>
        private void ProcessVideoXpertEvent( VxSdkNet.Event situation )
        {
            try
            {
                List<EventMap> map = _eventMap.FindAll( x => x.VxSituation.Type == situation.SituationType );
                // FindAll returns an empty list when nothing matches, so a non-matching situation
                // passes through the loop without action.
                if( map != null )
                {
                    string prop0key = string.Empty;
                    string prop0value = string.Empty;
                    string prop1key = string.Empty;
                    string prop1value = string.Empty;
                    string prop2key = string.Empty;
                    string prop2value = string.Empty;

                    // Only the first three situation properties are passed on, as flat key and
                    // value strings; missing ones stay empty. An event with two properties fills
                    // prop0 and prop1 and leaves prop2key and prop2value empty.
                    if( situation.Properties.Count > 0 )
                    {
                        KeyValuePair<string, string> prop = situation.Properties[0];
                        prop0key = prop.Key;
                        prop0value = prop.Value;
                    }
                    if( situation.Properties.Count > 1 )
                    {
                        KeyValuePair<string, string> prop = situation.Properties[1];
                        prop1key = prop.Key;
                        prop1value = prop.Value;
                    }
                    if( situation.Properties.Count > 2 )
                    {
                        KeyValuePair<string, string> prop = situation.Properties[2];
                        prop2key = prop.Key;
                        prop2value = prop.Value;
                    }

                    foreach( EventMap eventMap in map )
                    {
                        if( _feenicsWrapper != null )
                        {
                            try
                            {
                                // Check for initial events
                                if( situation.IsInitial )
                                {
                                    // Initial events are published and their run scripts queued
                                    // when Direction includes the access word.
                                    if( eventMap.Direction.Contains( Direction_ToAccess ) )
                                    {
                                        Trace.WriteLineIf( _debugLevel > 0, "Initial event detected, injecting " + situation.SituationType + " into AccessXpert" );
                                        _feenicsWrapper.PublishVideoXpertEvent( situation.Time, situation.SituationType, prop0key, prop0value, prop1key, prop1value, prop2key, prop2value );
                                        this.QueueScriptsForExecution( eventMap );
                                    }
                                }
                                else if( situation.AckState == VxSdkNet.Event.AckStates.Auto || situation.AckState == VxSdkNet.Event.AckStates.Manual )
                                {
                                    // Need to acknowledge event
                                    List<string> eventKeys = new List<string>();
                                    // The event type to search depends on direction: a rule that
                                    // sends access events to video searches for its original
                                    // ACSEvent; otherwise the search uses the type this
                                    // integration publishes, _vxEventKey.
                                    if( eventMap.Direction.Contains( Direction_ToVideo ) )
                                    {
                                        eventKeys.Add( eventMap.ACSEvent );
                                    }
                                    else if( !String.IsNullOrEmpty( _vxEventKey ) )
                                    {
                                        eventKeys.Add( _vxEventKey );
                                    }

                                    // The search starts 10 seconds before the situation time; a
                                    // situation at time T is searched for from T minus 10 seconds
                                    // onward.
                                    DateTime? searchTime = situation.Time - new TimeSpan( 0, 0, commandDelayTimeSeconds * 2 );

                                    Trace.WriteLineIf( _debugLevel > 1, "Searching for matching event in AccessXpert " + _vxEventKey );
                                    Trace.WriteLineIf( _debugLevel > 1, "   Situation time: " + situation.Time );
                                    Trace.WriteLineIf( _debugLevel > 1, "   Search start time: " + searchTime );

                                    DateTime serverTime = _feenicsWrapper.GetServerTime();
                                    Trace.WriteLineIf( _debugLevel > 1, "   Keep instance time: " + serverTime );

                                    // If the access server's clock is behind the search start, the
                                    // search starts 5 minutes before the server time instead. For
                                    // example, a server time of T minus 60 seconds gives a start
                                    // of T minus 360 seconds.
                                    if( serverTime < searchTime )
                                    {
                                        searchTime = serverTime - new TimeSpan( 0, 5, 0 ); // HostTime may be set far in the past
                                        Trace.WriteLineIf( _debugLevel > 1, " Out of sync detected, attempting search at time: " + searchTime );
                                    }

                                    // An empty _vxEventKey stops the search even when the key list
                                    // holds the rule's own ACSEvent.
                                    if( !String.IsNullOrEmpty( _vxEventKey ) )
                                    {
                                        List<EventMessageData> events = _feenicsWrapper.GetEvents( eventKeys.ToArray(), searchTime );
                                        if( events != null && events.Count() > 0 )
                                        {
                                            EventMessageData evt = null;

                                            try
                                            {
                                                // Matched by exact time, which holds when the access
                                                // event was created with this situation's time on
                                                // publishing or the situation was injected with the
                                                // access event's time.
                                                evt = events.Find( x => x.OccurredOn == situation.Time );
                                            }
                                            catch
                                            {
                                                Trace.WriteLineIf( _debugLevel > 0, "Unable to find matching event to Acknowledge for " + situation.SituationType + " in AccessXpert" );
                                            }

                                            if( evt != null )
                                            {
                                                // Only an access event with no acknowledgements yet
                                                // is acknowledged; the acknowledgement scripts are
                                                // queued and the loop ends.
                                                if( evt.AlarmAcknowledgements == null || evt.AlarmAcknowledgements.Count() == 0 )
                                                {
                                                    Trace.WriteLineIf( _debugLevel > 0, "Acknowledging EventKey:" + eventMap.ACSEvent + " OccurringOn: " + situation.Time.ToString() + " in AccessXpert" );
                                                    _feenicsWrapper.AcknowledgeEvent( evt ); // Already matching for time, just acknowledge.
                                                    this.QueueScriptsForAcknowledgement( eventMap );
                                                    break;
                                                }
                                            }

                                            if( evt == null )
                                            {
                                                Trace.WriteLineIf( _debugLevel > 1, "No matching event to Acknowledge found in AccessXpert." );
                                            }
                                            else
                                            {
                                                Trace.WriteLineIf( _debugLevel > 1, "Matched event " + evt.MessageLong + " has already been Acknowledged." );
                                            }
                                        }
                                        else
                                        {
                                            Trace.WriteLineIf( _debugLevel > 0, "No events found to Acknowledge for " + situation.SituationType + " in AccessXpert" );
                                        }
                                    }
                                    else
                                    {
                                        Trace.WriteLineIf( _debugLevel > 0, "VxEventKey empty, unable to acknowledge events in AccessXpert" );
                                    }
                                }
                                else
                                {
                                    if( eventMap.Direction.Contains( Direction_ToAccess ) )
                                    {
                                        Trace.WriteLineIf( _debugLevel > 0, "Injecting " + situation.SituationType + " into AccessXpert" );
                                        _feenicsWrapper.PublishVideoXpertEvent( situation.Time, situation.SituationType, prop0key, prop0value, prop1key, prop1value, prop2key, prop2value );
                                        this.QueueScriptsForExecution( eventMap );
                                    }
                                }
                            }
                            catch( Exception x )
                            {
                                Trace.WriteLineIf( _debugLevel > 0, "Exception in ProcessVideoXpertEvent for " + situation.SituationType + " : " + x.Message );
                            }
                            // Reached after the first entry is handled, so later entries for the
                            // same situation type are not processed.
                            break;
                        }
                    }
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "ProcessEventsThread discarding non-matching event " + situation.SituationType );
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception in ProcessEventsThread: " + x.Message );
            }
        }

        /// <summary>
        /// Flattens a decoded event payload into string pairs with slash-separated keys. Nested
        /// objects recurse with the parent key as prefix, byte arrays become space-separated
        /// decimal values, and other values use ToString. For example, {Status:{Mode:"Card"}} under
        /// an empty root gives "Status/Mode" = "Card", and the bytes 1 and 2 give "1 2 ". A failed
        /// nested expansion records "Unable to Expand" under that key.
        /// </summary>
        private Dictionary<string, string> ExpandAccessXpertEventData( string rootKey, ExpandoObject eo )
        {
            Dictionary<string, string> expandedEventData = new Dictionary<string, string>();

            string keyRoot = string.Empty;
            if( !string.IsNullOrEmpty( rootKey ) )
            {
                keyRoot = rootKey + "/";
            }

            foreach( KeyValuePair<string, object> kvp in eo )
            {
                if( kvp.Value.GetType().Equals( typeof( ExpandoObject ) ) )
                {
                    try
                    {
                        Dictionary<string, string> expObj = ExpandAccessXpertEventData( keyRoot + kvp.Key, ( ExpandoObject )kvp.Value );
                        foreach( KeyValuePair<string, string> expanded in expObj )
                        {
                            expandedEventData.Add( expanded.Key, expanded.Value );
                        }
                        continue;
                    }
                    catch
                    {
                        expandedEventData.Add( keyRoot + kvp.Key, "Unable to Expand" );
                        continue;
                    }
                }
                else if( kvp.Value.GetType().Equals( typeof( byte[] ) ) )
                {
                    string value = string.Empty;

                    foreach( byte aByte in ( byte[] )kvp.Value )
                    {
                        value = value + Convert.ToString( aByte ) + " ";
                    }
                    expandedEventData.Add( keyRoot + kvp.Key, value );
                }
                else
                {
                    expandedEventData.Add( keyRoot + kvp.Key, kvp.Value.ToString() );
                }
            }

            return expandedEventData;
        }

        /// <summary>
        /// Returns the camera ids configured for an access event type and reader. An association
        /// with the same ACSEvent and an empty ACSPeripheral applies to any reader; one with a
        /// peripheral applies only when it equals peripheralKey. No configuration gives an empty
        /// list.
        /// </summary>
        private List<string> GetCameraAssociations( string eventKey, string peripheralKey )
        {
            List<string> cameras = new List<string>();

            if( _cameraAssociations != null && _cameraAssociations.CameraAssociation != null )
            {
                foreach( CameraAssociation ca in _cameraAssociations.CameraAssociation )
                {
                    if( ca.ACSEvent == eventKey )
                    {
                        if( !String.IsNullOrEmpty( ca.ACSPeripheral ) )
                        {
                            if( peripheralKey == ca.ACSPeripheral )
                            {
                                cameras.Add( ca.CameraId );
                            }
                        }
                        else
                        {
                            cameras.Add( ca.CameraId );
                        }
                    }
                }
            }

            return cameras;
        }

        /// <summary>
        /// Subscribes the video connection to the situation types named in _eventMap, with
        /// OnVxSystemEvent as callback. Only a result whose text contains "OK" clears
        /// _needToResubscribe and records the list; otherwise PollEventsThread keeps retrying. Does
        /// nothing without a connection or with an empty list.
        /// </summary>
        private void SubscribeToVxEvents()
        {
            lock( _vxSystemLock )
            {
                if( _vxSystem == null ) { return; }

                List<Situation> subscribeSituations = GetSituationListForSubscription();
                if( subscribeSituations != null && subscribeSituations.Count > 0 )
                {
                    Results.Value result = _vxSystem.SubscribeToEventsByType( OnVxSystemEvent, subscribeSituations );

                    Trace.WriteLineIf( _debugLevel > 0, "\nSubscription result:" );
                    Trace.WriteLineIf( _debugLevel > 0, "   result: " + result );
                    if( _debugLevel > 0 )
                    {
                        foreach( Situation sit in subscribeSituations )
                        {
                            Trace.WriteLine( "   situation: " + sit.Type );
                        }
                    }

                    // The result is tested by its enum name text in upper case, so any result name
                    // containing "OK" counts as success.
                    if( result.ToString().ToUpper().Contains( "OK" ) )
                    {   
                        lock( _subscriptionsLock )
                        {
                            _needToResubscribe = false;
                            // The same cached list is usually passed in again, so the old one is
                            // cleared only when a different list object replaces it.
                            if( _subscriptions != null && _subscriptions != subscribeSituations )
                            {
                                _subscriptions.Clear();
                            }
                            _subscriptions = subscribeSituations;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the subscription list once from _eventMap by finding each mapped situation type
        /// in the cache, without duplicates, and returns that same list on every later call. A type
        /// missing from the cache gives a null situation whose trace message throws before the Add,
        /// so it is skipped and logged; if the cache is null at first call the list stays empty.
        /// </summary>
        private List<Situation> GetSituationListForSubscription()
        {
            if( _subscribeSituations != null ) { return _subscribeSituations; }

            _subscribeSituations = new List<Situation>();

            if( _eventMap != null )
            {
                foreach( EventMap eventMap in _eventMap )
                {
                    try
                    {
                        Situation situation =  _situations.Find( x => x.Type == eventMap.VxSituation.Type );
                        if( !_subscribeSituations.Contains( situation ) )
                        {
                            Trace.WriteLineIf( _debugLevel > 0, "Adding situation to subscriptions: " + situation.Type  );
                            _subscribeSituations.Add( situation );
                        }
                        else
                        {
                            Trace.WriteLineIf( _debugLevel > 2, "Subscription situation already exists: " + situation.Type );
                        }
                    }
                    catch( Exception x )
                    {
                        Trace.WriteLineIf( _debugLevel > 1, "GetSituationListForSubscription - Can't find situation in Vx: " + x.Message );
                    }
                }
            }

            return _subscribeSituations;
        }

        /// <summary>
        /// Subscription callback from the video SDK, run on the SDK's thread. It enqueues the event
        /// for ProcessEventsThread when some map entry has the same situation type and
        /// SituationMatch accepts it, and stops at the first such entry so an event is queued at
        /// most once. Events matching no entry are dropped silently.
        /// </summary>
        public void OnVxSystemEvent( VxSdkNet.Event systemEvent )
        {
            Trace.WriteLineIf( _debugLevel > 0, "\nVx Event Received" );
            Trace.WriteLineIf( _debugLevel > 0, "   situation : " + systemEvent.SituationType );
            Trace.WriteLineIf( _debugLevel > 1, "   sourceDevice : " + systemEvent.SourceDeviceId );
            Trace.WriteLineIf( _debugLevel > 1, "   AckState : " + systemEvent.AckState.ToString() );
            Trace.WriteLineIf( _debugLevel > 1, "   AckTime : " + systemEvent.AckTime.ToString() );
            Trace.WriteLineIf( _debugLevel > 1, "   Time : " + systemEvent.Time.ToString() + " UTC" );

            if( _eventMap != null )
            {
                foreach( EventMap map in _eventMap )
                {
                    bool acknowledgementOnly = false;
                    try
                    {
                        if( map.VxSituation.Type == systemEvent.SituationType && SituationMatch( map.VxSituation, systemEvent, ref acknowledgementOnly ) )
                        {
                            // For sequence, place any event that matches a situation the Integration is interested in.
                            this._matchedVxEvents.Enqueue( systemEvent );
                            return;
                        }
                    }
                    catch( Exception x )
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Exception in OnVxSystemEvent: " + x.Message );
                    }
                }
            }
        }

        /// <summary>
        /// A configured property matches when the event has the same key and its value contains the
        /// configured value as a substring. For example, "Door 1" matches "Door 12". Every configured
        /// property must match. A configured AckState is compared to the event's enum name ignoring
        /// case, and an empty AckState accepts any state.
        /// </summary>
        private bool SituationMatch( VxSituation situation, VxSdkNet.Event systemEvent, ref bool isMatchingAcknowledgement )
        {
            // With no configured properties the property check passes and only the optional
            // AckState check applies.
            bool matched = true;
            if( situation.properties != null && situation.properties.Count() > 0 )
            {
                foreach( VxSituationProperty property in situation.properties )
                {
                    matched = false;
                    foreach( KeyValuePair<string, string> evtProp in systemEvent.Properties )
                    {
                        if( evtProp.Key == property.Key && evtProp.Value.Contains( property.Value ) )
                        {
                            matched = true;
                            break;
                        }
                    }
                    if( !matched )
                    {
                        break;
                    }
                }
            }

            if( matched && !String.IsNullOrEmpty( situation.AckState ) )
            {
                if( situation.AckState.ToUpper() != systemEvent.AckState.ToString().ToUpper() )
                {
                    matched = false;
                }
            }

            if( matched )
            {
                // A match on an already acknowledged event is reported through the ref flag as
                // well as the return value.
                if( systemEvent.AckState == VxSdkNet.Event.AckStates.Auto || systemEvent.AckState == VxSdkNet.Event.AckStates.Manual )
                {
                    isMatchingAcknowledgement = true;
                }
            }

            return matched;
        }

        /// <summary>
        /// Creates the SDK connection object with the fixed application id and logs in. OK and an
        /// active license grace period both count as connected; the grace case also reports the
        /// expiry time in local time. Any other result is logged, license-related codes get an
        /// extra message, and the object is disposed and the ref set to null.
        /// </summary>
        private bool ConnectVxSystem( ref VXSystem vxSystem, string userName, string password, string ipAddress, int port, bool useSSL )
        {
            bool connected = false;
            vxSystem = new VXSystem( ipAddress, port, useSSL, AppId );

            Results.Value result = vxSystem.Login( userName, password );
            if( result == Results.Value.OK )
            {
                Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Logged into VideoXpert at " + ipAddress );
                connected = true;
            }
            else if( result == Results.Value.LicenseGracePeriodActive )
            {
                Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Logged into VideoXpert at " + ipAddress + " Warning: License Grace period active" );

                if( vxSystem != null )
                {
                    DateTime tooLate = vxSystem.GraceLicenseExpirationTime;
                    Trace.WriteLine( $"This system has not been licensed to run this integration.  The grace period for this license is active but will expire on {tooLate.ToLocalTime().ToShortDateString()} at {tooLate.ToLocalTime().ToShortTimeString()}.  This integration will cease to function if the system remains unlicensed when the grace period expires." );

                    connected = true;
                }
            }
            else
            {
                Trace.WriteLineIf( _debugLevel > 0, DateTime.Now + " Unable to log user " + userName + " into VideoXpert at " + ipAddress );
                Trace.WriteLineIf( _debugLevel > 2, "   result " + result );
                if( result == Results.Value.LicenseError ||
                    result == Results.Value.LicenseExpired ||
                    result == Results.Value.LicenseLibraryMissing ||
                    result == Results.Value.LicenseMissingOrCorruptedInfo ||
                    result == Results.Value.LicenseNotFound ||
                    result == Results.Value.LicenseNotSupported ||
                    result == Results.Value.LicenseNotValid )
                {
                    Trace.WriteLine( DateTime.Now + " License is required or expired.  Code: " + result + " Please verify the system contains a valid license for the integration" );
                }

                connected = false;

                vxSystem.Dispose();
                vxSystem = null;
            }

            return connected;
        }

        /// <summary>
        /// Injects a prepared event into the video system as if it were a real event. The situation
        /// type must exist in the cached _situations; if the cache is null or the type is missing,
        /// nothing is sent and false is returned. Returns true only when InjectEvent reports OK.
        /// </summary>
        private bool ForwardEventToVx( NewEvent newEvent )
        {
            Situation situation = null;

            bool forwarded = false;

            lock( _vxSystemLock )
            {
                try
                {
                    // Find returns null for a missing type; it throws only when _situations is
                    // null, and that case is logged here.
                    situation = _situations.Find( x => x.Type == newEvent.SituationType );
                }
                catch
                {
                    Trace.WriteLineIf( _debugLevel > 0, "Situation " + newEvent.SituationType + " not found." );
                }

                if( situation != null )
                {
                    Trace.WriteLineIf( _debugLevel > 0, "\nInjecting Vx Event" );
                    Trace.WriteLineIf( _debugLevel > 0, "   GeneratorDeviceId: " + newEvent.GeneratorDeviceId );
                    Trace.WriteLineIf( _debugLevel > 0, "   SourceDeviceId   : " + newEvent.SourceDeviceId );
                    Trace.WriteLineIf( _debugLevel > 0, "   Situation        : " + newEvent.SituationType );
                    // Assumes Properties is set whenever debugging is on; both callers here assign
                    // it before calling.
                    if( _debugLevel > 0 )
                    {
                        foreach( KeyValuePair<string, string> prop in newEvent.Properties )
                        {
                            Trace.WriteLine( "   Property         : " + prop.Key + " , " + prop.Value );
                        }
                    }

                    Results.Value result = Results.Value.Unknown;

                    // Re-entering the lock already held here succeeds at once; GetVxSystem may
                    // reconnect if the connection was dropped.
                    lock( _vxSystemLock )
                    {
                        VXSystem vxSystem = GetVxSystem();
                        if( vxSystem != null )
                        {
                            result = vxSystem.InjectEvent( newEvent );
                        }
                    }

                    if( result != Results.Value.OK ) // Inject the event as if it were an actual event.
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "ForwardEventToVx failed to inject event into Vx: " + result );
                        return false;
                    }
                    else
                    {
                        forwarded = true;
                    }
                }
            }

            return forwarded;
        }

        /// 
        /// VideoXpert Action ---->
        /// 
        private void ExecuteScript( string scriptNumber )
        {
            // Runs a configured script by its Number: each action is handled in order by its
            // case-insensitive name, and unknown names are ignored. A conversion failure, such as
            // a non-numeric Monitor or Camera, throws out of the loop, so the remaining actions of
            // that script are skipped and the exception is logged. A missing script number does
            // nothing.
            try
            {
                Script script = _scripts.Find( s => s.Number == scriptNumber );
                if( script != null )
                {
                    foreach( XMLUtilities.Action action in script.Actions )
                    {
                        switch( action.Name.ToLower() )
                        {
                            case "setlayout":
                                int monitorNumber = System.Convert.ToInt32( action.Monitor );
                                // An unrecognized layout string falls back to 2x2 inside
                                // StringToMonitorLayout.
                                VxSdkNet.Monitor.Layouts layout = StringToMonitorLayout( action.Layout );
                                Trace.WriteLineIf( _debugLevel > 0, "Script: SetLayout " + action.Layout + " On Monitor " + monitorNumber );
                                this.SetLayout( monitorNumber, layout );
                                Trace.WriteLineIf( _debugLevel > 0, "Script: SetLayout Complete" );
                                break;

                            case "displaycamera":
                                {
                                    int monitor = System.Convert.ToInt32( action.Monitor );
                                    int cell = System.Convert.ToInt32( action.Cell );
                                    // Configuration counts cells from 1, the SDK from 0; a Cell of
                                    // "3" selects index 2, and "0" stays at index 0.
                                    if( cell > 0 ) { cell--; }
                                    int camera = System.Convert.ToInt32( action.Camera );

                                    int time = 0;
                                    // PreviousSeconds, when given, shows recorded video from that
                                    // many seconds before now; otherwise the cell goes live.
                                    if( !string.IsNullOrEmpty( action.PreviousSeconds ) )
                                    {
                                        time = System.Convert.ToInt32( action.PreviousSeconds );
                                    }

                                    Trace.WriteLineIf( _debugLevel > 0, "Script: DisplayCamera " + camera + " On Monitor " + monitor + " in Cell " + ( cell + 1 ) );
                                    this.DisplayCameraOnMonitor( camera, monitor, cell, time );
                                    Trace.WriteLineIf( _debugLevel > 0, "Script: DisplayCamera Complete" );
                                }
                                break;
                            case "disconnectcamera":
                                {
                                    int monitor = System.Convert.ToInt32( action.Monitor );
                                    int cell = System.Convert.ToInt32( action.Cell );
                                    if( cell > 0 ) { cell--; }
                                    Trace.WriteLineIf( _debugLevel > 0, "Script: Disconnect Camera from Monitor " + monitor + " in Cell " + ( cell + 1 ) );
                                    this.Disconnect( monitor, cell );
                                    Trace.WriteLineIf( _debugLevel > 0, "Script: Disconnect Complete" );
                                }
                                break;

                            case "gotopreset":
                                int gotoCamera = System.Convert.ToInt32( action.Camera );
                                Trace.WriteLineIf( _debugLevel > 0, "Script: Camera " + gotoCamera + " GotoPreset " + action.Preset );
                                this.SendGotoPreset( gotoCamera, action.Preset );
                                Trace.WriteLineIf( _debugLevel > 0, "Script: GotoPreset Complete" );
                                break;

                            case "runpattern":
                                int patCamera = System.Convert.ToInt32( action.Camera );
                                Trace.WriteLineIf( _debugLevel > 0, "Script: Camera " + patCamera + " RunPattern " + action.Pattern );
                                this.SendGotoPattern( patCamera, action.Pattern );
                                Trace.WriteLineIf( _debugLevel > 0, "Script: RunPattern Complete" );
                                break;

                            case "bookmark":
                                {
                                    int camera = System.Convert.ToInt32( action.Camera );
                                    string description = action.Description;
                                    // Without a configured description the bookmark is labelled
                                    // with the script number, for example "Script 7 BookMark".
                                    if( string.IsNullOrEmpty( description ) )
                                    {
                                        description = "Script " + scriptNumber + " BookMark";
                                    }
                                    Trace.WriteLineIf( _debugLevel > 0, "Script: BookMark " + camera + " Description " + description );
                                    this.CreateBookmark( camera, description );
                                    Trace.WriteLineIf( _debugLevel > 0, "Script: BookMark Complete" );
                                }
                                break;
                        }
                    }
                }
            }
            catch( Exception x )
            {
                Trace.WriteLine( "Exception in ExecuteScript " + scriptNumber + ":" + x.Message );
            }
        }

        /// <summary>
        /// Finds the monitor by number in the cached list and assigns the layout; returns false
        /// when the monitor is not cached. GetMonitor looks up by number only, so the cell passed
        /// by reference is not used here.
        /// </summary>
        private bool SetLayout( int monitorNumber, VxSdkNet.Monitor.Layouts layout )
        {
            bool layoutChanged = false;

            lock( _vxSystemLock )
            {
                int cell = 0;
                VxSdkNet.Monitor monitor = GetMonitor( monitorNumber, ref cell );
                if( monitor != null )
                {
                    monitor.Layout = layout;
                    layoutChanged = true;
                }
            }

            return layoutChanged;
        }

        /// <summary>
        /// DateTime.MinValue is the value Seek treats as live rather than as a time to seek to.
        /// </summary>
        private void GoToLive( int cameraNumber, int monitorNumber, int cell )
        {
            Seek( cameraNumber, monitorNumber, cell, DateTime.MinValue );
        }

        /// <summary>
        /// Disconnects the camera from one zero-based cell; an unknown monitor or a cell index past
        /// the monitor's cell count is ignored silently.
        /// </summary>
        private void Disconnect( int monitorNumber, int cellNumber )
        {
            lock( _vxSystemLock )
            {
                int cell = cellNumber;
                VxSdkNet.Monitor monitor = GetMonitor( monitorNumber, ref cell );
                if( monitor != null && monitor.MonitorCells.Count > cell )
                {
                    MonitorCell monitorCell = monitor.MonitorCells[ cell ];
                    monitorCell.Disconnect();
                }
            }
        }

        /// <summary>
        /// Moves a cell to live video when time is DateTime.MinValue, otherwise to the given time.
        /// The camera is looked up only to confirm it exists; the cell's current source is not
        /// changed. Unknown camera, monitor or cell is logged and nothing changes.
        /// </summary>
        private void Seek( int cameraNumber, int monitorNumber, int cellNumber, DateTime time )
        {
            lock( _vxSystemLock )
            {
                DataSource camera = GetCamera( cameraNumber );

                int cell = cellNumber;
                VxSdkNet.Monitor monitor = GetMonitor( monitorNumber, ref cell );

                if( camera != null && monitor != null )
                {
                    if( monitor.MonitorCells.Count > cell )
                    {
                        MonitorCell monitorCell = monitor.MonitorCells[ cell ];

                        // Check to see if this is live or Seek.
                        if( time == DateTime.MinValue )
                        {
                            monitorCell.GoToLive();

                            Trace.WriteLineIf( _debugLevel > 0, "Camera " + cameraNumber + " LIVE" );
                        }
                        else
                        {
                            DateTime previousTime = monitorCell.Time;
                            monitorCell.Time = time;
                            Trace.WriteLineIf( _debugLevel > 0, "Camera " + cameraNumber + " SEEK TO " + time );
                            Trace.WriteLineIf( _debugLevel > 0, "   Previous time: " + previousTime );
                        }
                    }
                    else
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Unable to Seek Camera " + cameraNumber + " to " + time );
                    }
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "Unable to Seek Camera " + cameraNumber + " on Monitor " + monitorNumber );
                }
            }
        }

        /// <summary>
        /// Sets the playback speed of one cell after checking the camera and monitor exist in the
        /// caches; an out-of-range cell is logged.
        /// </summary>
        private void ChangePlaySpeed( int cameraNumber, int monitorNumber, int cellNumber, int speed )
        {
            lock( _vxSystemLock )
            {
                DataSource camera = GetCamera( cameraNumber );

                int cell = cellNumber;
                VxSdkNet.Monitor monitor = GetMonitor( monitorNumber, ref cell );

                if( camera != null && monitor != null )
                {
                    if( monitor.MonitorCells.Count > cell )
                    {
                        MonitorCell monitorCell = monitor.MonitorCells[ cell ];

                        monitorCell.Speed = speed;
                    }
                    else
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Unable to change Camera " + cameraNumber + " speed to " + speed );
                    }
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "Unable to change Camera " + cameraNumber + " speed to " + speed + " on monitor " + monitorNumber );
                }
            }
        }

        /// <summary>
        /// Puts a camera, found by number, into a zero-based monitor cell and sets it live or to a
        /// past time. Camera number 0 means disconnect the cell instead. The data source is
        /// reassigned only when it differs from what the cell already shows.
        /// </summary>
        private void DisplayCameraOnMonitor( int cameraNumber, int monitorNumber, int cellNumber = 0, int previousSeconds = 0 )
        {
            if( cameraNumber == 0 )
            {
                this.Disconnect( monitorNumber, cellNumber );
                return;
            }

            lock( _vxSystemLock )
            {
                int cell = cellNumber;
                DataSource camera = GetCamera( cameraNumber );
                VxSdkNet.Monitor monitor = GetMonitor( monitorNumber, ref cell );

                Trace.WriteLineIf( _debugLevel > 0, "Display Camera " + cameraNumber + " on Monitor " + monitorNumber + " in cell " + ( cell + 1 ) );

                if( camera != null && monitor != null )
                {
                    if( monitor.MonitorCells.Count > cell )
                    {
                        MonitorCell monitorCell = monitor.MonitorCells[ cell ];
                        // Assigning the same data source again is avoided, so a cell already
                        // showing this camera only has its time or live state changed.
                        if( monitorCell.DataSourceId != camera.Id )
                        {
                            monitorCell.DataSourceId = camera.Id;
                        }

                        if( previousSeconds != 0 )
                        {
                            // Set time
                            DateTime previousTime = DateTime.UtcNow;
                            // Playback starts previousSeconds before the current UTC time; 30
                            // gives video from 30 seconds ago. Negative values move the time
                            // forward.
                            TimeSpan span = new TimeSpan( 0, 0, previousSeconds );
                            // Written without a line ending so the two traces below continue the
                            // same log line.
                            Trace.WriteIf( _debugLevel > 0, "   UTC Time: " + previousTime );
                            previousTime -= span;
                            Trace.WriteLineIf( _debugLevel > 0, ", Setting time to " + previousTime );
                            monitorCell.Time = previousTime;
                            Trace.WriteLineIf( _debugLevel > 0, ", Setting time Complete" );
                        }
                        else
                        {
                            // Set to live
                            monitorCell.GoToLive();
                        }
                    }
                    else
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Unable to display Camera " + cameraNumber + " on Monitor " + monitorNumber + " in cell " + cell );
                    }
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "Unable to display Camera " + cameraNumber + " on Monitor " + monitorNumber );
                }
            }
        }

        /// <summary>
        /// Looks up a camera by its number in the cached data sources; returns null when the cache
        /// is null or no camera has that number.
        /// </summary>
        private DataSource GetCamera( int cameraNumber )
        {
            DataSource camera = null;

            lock( _vxSystemLock )
            {
                if( _datasources != null )
                {
                    try { camera = _datasources.Find( x => x.Number == cameraNumber ); }
                    catch
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Camera " + cameraNumber + " not found" );
                    }
                }
            }

            return camera;
        }

        /// <summary>
        /// Looks up a camera by its id in the cached data sources; returns null when the cache is
        /// null or the id is unknown.
        /// </summary>
        private DataSource GetCamera( string id )
        {
            DataSource camera = null;

            lock( _vxSystemLock )
            {
                if( _datasources != null )
                {
                    try { camera = _datasources.Find( x => x.Id == id ); }
                    catch
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Camera " + id + " not found" );
                    }
                }
            }

            return camera;
        }

        /// <summary>
        /// Returns the id of the camera with the given number; an unknown number makes the Id read
        /// throw, which is caught and leaves an empty string.
        /// </summary>
        private string GetCameraUUID( int cameraNumber )
        {
            string id = string.Empty;

            lock( _vxSystemLock )
            {
                if( _datasources != null )
                {
                    try
                    {
                        id = _datasources.Find( x => x.Number == cameraNumber ).Id;
                        Trace.WriteLineIf( _debugLevel > 0, "Camera " + cameraNumber + " found: " + id );
                    }
                    catch
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Camera " + cameraNumber + " not found" );
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// Looks up a cached monitor by number; the cell argument is not read or changed. Returns
        /// null when the cache is null or the number is unknown.
        /// </summary>
        private VxSdkNet.Monitor GetMonitor( int monitorNumber, ref int cell )
        {
            VxSdkNet.Monitor monitor = null;

            lock( _vxSystemLock )
            {
                if( _monitors != null )
                {
                    try { monitor = _monitors.Find( x => x.Number == monitorNumber ); }
                    catch
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Monitor " + monitorNumber + " not found" );
                    }
                }
            }

            return monitor;
        }

        /// <summary>
        /// Same pattern as GetCameraUUID for monitors: an unknown number leaves an empty string.
        /// </summary>
        private string GetMonitorUUID( int monitorNumber )
        {
            string id = string.Empty;

            lock( _vxSystemLock )
            {
                if( _monitors != null )
                {
                    try
                    {
                        id = _monitors.Find( x => x.Number == monitorNumber ).Id;
                        Trace.WriteLineIf( _debugLevel > 0, "Monitor " + monitorNumber + " found: " + id );
                    }
                    catch
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "Monitor " + monitorNumber + " not found" );
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// Returns the number of the camera shown in a zero-based cell, or 0 when the monitor or
        /// cell does not exist or the cell's source is not a cached camera.
        /// </summary>
        private int GetCameraInCell( int monitorNumber, int cellNumber )
        {
            int camNum = 0;

            lock( _vxSystemLock )
            {
                int cell = cellNumber;
                VxSdkNet.Monitor monitor = this.GetMonitor( monitorNumber, ref cell );
                if( monitor != null )
                {
                    if( monitor.MonitorCells.Count > cell )
                    {
                        MonitorCell monitorCell = monitor.MonitorCells[ cell ];
                        DataSource camera = GetCamera( monitorCell.DataSourceId );
                        if( camera != null )
                        {
                            camNum = camera.Number;
                        }
                    }
                    else
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "GetCameraInCell has fewer cells than " + cell );
                    }
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "GetCameraInCell cannot find monitor " + monitorNumber );
                }
            }

            return camNum;
        }

        /// <summary>
        /// Returns the PTZ controller of a cached camera; an unknown camera makes the property read
        /// throw, which is caught and returns null.
        /// </summary>
        private PtzController GetPTZController( int cameraNumber )
        {
            PtzController ptzController = null;

            lock( _vxSystemLock )
            {
                try { ptzController = GetCamera( cameraNumber ).PTZController; }
                catch
                {
                    Trace.WriteLineIf( _debugLevel > 0, "Unable to get PTZController for " + cameraNumber );
                }
            }

            return ptzController;
        }

        /// <summary>
        /// Triggers the preset whose name equals presetStr ignoring case; when none matches, the
        /// available names are logged. A camera without a controller is logged, and exceptions from
        /// the SDK are caught and logged.
        /// </summary>
        private void SendGotoPreset( int camera, string presetStr )
        {
            try
            {
                lock( _vxSystemLock )
                {
                    PtzController ptzController = GetPTZController( camera );

                    if( ptzController != null )
                    {
                        List<Preset> presets = ptzController.Presets;
                        Preset toPreset = presets.Find( x => x.Name.ToUpper() == presetStr.ToUpper() );
                        if( toPreset != null )
                        {
                            ptzController.TriggerPreset( toPreset );
                        }
                        else
                        {
                            Trace.WriteLineIf( _debugLevel > 0, "Unable to find preset " + presetStr );
                            Trace.WriteLineIf( _debugLevel > 0, "Available:" );
                            foreach( Preset preset in presets )
                            {
                                Trace.WriteLineIf( _debugLevel > 0, "   " + preset.Name );
                            }
                        }
                    }
                    else
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "No PTZController for camera " + camera + " Unable to call Preset " + presetStr );
                    }
                }
            }
            catch
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception, Unable to call Preset " + presetStr + " on camera " + camera );
            }
        }

        /// <summary>
        /// Triggers the pattern whose name equals patternStr exactly, case included; when none
        /// matches nothing happens and nothing is logged.
        /// </summary>
        private void SendGotoPattern( int camera, string patternStr )
        {
            try
            {
                lock( _vxSystemLock )
                {
                    PtzController ptzController = GetPTZController( camera );
                    if( ptzController != null )
                    {
                        {
                            Pattern toPattern = ptzController.Patterns.Find( x => x.Name == patternStr );
                            if( toPattern != null )
                            {
                                ptzController.TriggerPattern( toPattern );
                            }
                        }
                    }
                    else
                    {
                        Trace.WriteLineIf( _debugLevel > 0, "No PTZController, Unable to call Pattern " + patternStr );
                    }
                }
            }
            catch
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception, Unable to call Pattern " + patternStr );
            }
        }

        /// <summary>
        /// Adds a bookmark at the current UTC time on the camera found by number. An unknown camera
        /// makes source.Id throw, which is caught and logged with the exception message.
        /// </summary>
        void CreateBookmark( int camera, string description )
        {
            try
            {
                lock( _vxSystemLock )
                {
                    VXSystem vx = GetVxSystem();
                    if( vx != null )
                    {
                        DataSource source = GetCamera( camera );

                        NewBookmark bookmark = new NewBookmark();
                        bookmark.Description = description; // Description
                        bookmark.Time = DateTime.Now.ToUniversalTime(); // Time
                        bookmark.DataSourceId = source.Id; // StreamId
                        Results.Value result = vx.AddBookmark( bookmark );
                        if( result != Results.Value.OK )
                        {
                            Trace.WriteLineIf( _debugLevel > 0, "Unable to create BookMark for camera " + camera + " Result: " + result );
                        }
                    }
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Unable to create BookMark for camera " + camera + " Exception: " + x.Message );
            }
        }

        /// <summary>
        /// Maps layout text, ignoring case, to an SDK layout, so "3X3" gives Layout_3x3. Text that
        /// matches no case, such as "6x6", falls back to Layout_2x2; a null string throws and is
        /// caught by ExecuteScript.
        /// </summary>
        private VxSdkNet.Monitor.Layouts StringToMonitorLayout( string layoutStr )
        {
            switch( layoutStr.ToLower() )
            {
                case "1x1":
                    return VxSdkNet.Monitor.Layouts.Layout_1x1;
                case "1x2":
                    return VxSdkNet.Monitor.Layouts.Layout_1x2;
                case "2x1":
                    return VxSdkNet.Monitor.Layouts.Layout_2x1;
                case "2x2":
                    return VxSdkNet.Monitor.Layouts.Layout_2x2;
                case "2x3":
                    return VxSdkNet.Monitor.Layouts.Layout_2x3;
                case "3x2":
                    return VxSdkNet.Monitor.Layouts.Layout_3x2;
                case "3x3":
                    return VxSdkNet.Monitor.Layouts.Layout_3x3;
                case "4x3":
                    return VxSdkNet.Monitor.Layouts.Layout_4x3;
                case "4x4":
                    return VxSdkNet.Monitor.Layouts.Layout_4x4;
                case "5x5":
                    return VxSdkNet.Monitor.Layouts.Layout_5x5;
                case "1+12":
                    return VxSdkNet.Monitor.Layouts.Layout_1_plus_12;
                case "2+8":
                    return VxSdkNet.Monitor.Layouts.Layout_2_plus_8;
                case "3+4":
                    return VxSdkNet.Monitor.Layouts.Layout_3_plus_4;
                case "1+5":
                    return VxSdkNet.Monitor.Layouts.Layout_1_plus_5;
                case "1+7":
                    return VxSdkNet.Monitor.Layouts.Layout_1_plus_7;
                case "12+1":
                    return VxSdkNet.Monitor.Layouts.Layout_12_plus_1;
                case "8+2":
                    return VxSdkNet.Monitor.Layouts.Layout_8_plus_2;
                case "1+1+4":
                    return VxSdkNet.Monitor.Layouts.Layout_1_plus_1_plus_4;
                case "1+4 (tall)":
                    return VxSdkNet.Monitor.Layouts.Layout_1_plus_4_bookmark_tall;
                case "1+4 (wide)":
                    return VxSdkNet.Monitor.Layouts.Layout_1_plus_4_bookmark_wide;
            }

            return VxSdkNet.Monitor.Layouts.Layout_2x2;
        }
        #endregion

        /// <summary>
        /// Builds a multi-line text report of the connections, subscriptions, polled event types
        /// and the published event type. It calls GetVxSystem without the lock, so asking for
        /// status can start a reconnect. Event types the wrapper cannot describe are left out of
        /// the polled list.
        /// </summary>
        public string GetStatus()
        {
            String status = string.Empty;

            VXSystem vxSys = GetVxSystem();
            status += "   Debug level set to " + _debugLevel;

            if( vxSys != null )
            {
                if( _vxSettings != null )
                {
                    status += "\n   Connected to VideoXpert " + _vxSettings.VxCoreAddress + ":" + _vxSettings.VxCorePort.ToString();
                }
                else
                {
                    status += "Invalid VideoXpert settings";
                }
            }
            else
            {
                status += "   NOT connected to VideoXpert";
            }
            if( _ipcServer != null )
            {
                if( _acsSettings != null )
                {
                    string cert = string.Empty;

                    // The certificate setting is shown only when SSL is on.
                    if( _acsSettings.UseSSL )
                    {
                        cert += " ssl certificate: " + _acsSettings.Certificate;
                    }

                    status += "\n   IPC Server running " + _acsSettings.Address + ":" + _acsSettings.Port.ToString() + cert;
                }
                else
                {
                    status += "Invalid AccessContolServer settings";
                }
            }
            else
            {
                status += "\n   IPC Server not running";
            }
            if( _feenicsWrapper != null )
            {
                if( _axSettings != null )
                {
                    status += "\n   Connected to AccessXpert " + _axSettings.HostUrl + ": " + _axSettings.InstanceName;
                }
                else
                {
                    status += "Invalid AccessXpert settings";
                }
            }
            else
            {
                status += "\n   Not Connected to AccessXpert";
            }

            status += "\n\nVideoXpert Subscriptions:";
            if( _subscribeSituations != null )
            {
                foreach( Situation situation in _subscribeSituations )
                {
                    status += "\n   " + situation.Type;
                }
            }

            if( _feenicsWrapper != null )
            {
                status += "\n\nAccessXpert Events being polled:";
                foreach( String key in _eventKeysToPoll )
                {
                    EventTypeInfo eventInfo = _feenicsWrapper.GetEventInfo( key );
                    if( eventInfo != null )
                    {
                        status += "\n   " + eventInfo.Key + " " + eventInfo.CommonName;
                    }
                }

                status += "\n\nEvent type injected into AccessXpert:";
                EventTypeInfo vxEventInfo = _feenicsWrapper.GetEventInfo( _vxEventKey );
                // The null-conditional keeps the report going when the published event type cannot
                // be found; the key is printed with an empty name.
                status += "\n   " + _vxEventKey + " " + vxEventInfo?.CommonName;
            }

            return status;
        }

        /// <summary>
        /// Builds a text report of every cached door with its id, status and associated camera ids.
        /// GetAccessPointList throws IOException when the access side is not logged in, and that
        /// exception reaches the caller.
        /// </summary>
        public string GetDoorStatus()
        {
            String status = string.Empty;

            status += "Access Point Status: \n";
            List<ACSAccessPoint> accessPointList = this.GetAccessPointList();
            lock( _axDoorLock )
            {
                foreach( ACSAccessPoint accessPoint in accessPointList )
                {
                    status += accessPoint.Name + "\n";
                    status += "   " + accessPoint.Id + "\n";
                    status += "   " + accessPoint.Status + "\n";
                    status += "   Cameras:\n";
                    foreach( string cameraId in accessPoint.AssociatedCameras )
                    {
                        status += "      " + cameraId + "\n";
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Switches alarm testing on or off and returns a short status text; RefreshDataThread and
        /// GetAlarmList read the flag without a lock.
        /// </summary>
        public string AlarmTest()
        {
            String status = string.Empty;

            if( _alarmTestEnabled )
            {
                _alarmTestEnabled = false;
                status = "AlarmTest OFF";
            }
            else
            {
                _alarmTestEnabled = true;
                status = "AlarmTest ON";
            }

            return status;
        }

        /// <summary>
        /// Starts TestDoorThread when none runs, otherwise stops it and waits; stopping can block
        /// for up to one 500 ms sleep of that thread.
        /// </summary>
        public string DoorTest()
        {
            string status = string.Empty;

            if( _testDoorThread == null )
            {
                _testDoorRunning = true;
                _testDoorThread = new Thread( this.TestDoorThread );
                _testDoorThread.Start();
                status = "Door test started";
            }
            else
            {
                _testDoorRunning = false;
                _testDoorThread.Join();
                _testDoorThread = null;
                status = "Door test stopped";
            }

            return status;
        }

        /// <summary>
        /// Sets the status of a door by its index in the cached list and returns true only when the
        /// status changed. For example, SetDoorState(0, LOCKED) on a door that is UNLOCKED sets
        /// LOCKED, injects a video event unless simpleTest is true, and calls SetAccessPointState,
        /// which resets the reader. An index past the list end returns false.
        /// </summary>
        public bool SetDoorState( int door, ACSAccessPointStatus state, bool simpleTest = false )
        {
            List<ACSAccessPoint> accessPointList = this.GetAccessPointList();
            if( accessPointList.Count > door )
            {
                ACSAccessPoint accessPoint = accessPointList[ door ];

                if( accessPoint.Status != state )
                {
                    accessPoint.Status = state;

                    if( !simpleTest )
                    {
                        this.EventDoorStateChange( accessPoint );
                    }
                    this.SetAccessPointState( accessPoint ); // Update AccessControlServer
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Injects a door situation for the door's current status, stamped with the current UTC
        /// time and the door's id and name. Statuses without their own type, including BYPASS and
        /// UNDEF, map to "system/access_door_unknown" here, while GetDoorChangeOfStateSituationType
        /// gives BYPASS an empty type.
        /// </summary>
        private void EventDoorStateChange( ACSAccessPoint ap )
        {
            NewEvent newEvent = new NewEvent();

            if( ap.Status == ACSAccessPointStatus.FORCED )
            {
                newEvent.SituationType = "system/access_door_forced";
            }
            else if( ap.Status == ACSAccessPointStatus.FAULTED )
            {
                newEvent.SituationType = "system/access_door_faulted";
            }
            else if( ap.Status == ACSAccessPointStatus.PROPPED )
            {
                newEvent.SituationType = "system/access_door_propped";
            }
            else if( ap.Status == ACSAccessPointStatus.OPENED )
            {
                newEvent.SituationType = "system/access_door_opened";
            }
            else if( ap.Status == ACSAccessPointStatus.CLOSED )
            {
                newEvent.SituationType = "system/access_door_closed";
            }
            else if( ap.Status == ACSAccessPointStatus.LOCKED )
            {
                newEvent.SituationType = "system/access_door_locked";
            }
            else if( ap.Status == ACSAccessPointStatus.UNLOCKED )
            {
                newEvent.SituationType = "system/access_door_unlocked";
            }
            else
            {
                newEvent.SituationType = "system/access_door_unknown";
            }

            newEvent.GeneratorDeviceId = _vxSettings.IntegrationId;
            newEvent.SourceDeviceId = _vxSettings.IntegrationId;
            newEvent.Time = DateTime.UtcNow;

            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

            properties.Add( new KeyValuePair<string, string>( "access_point_id", ap.Id ) );

            properties.Add( new KeyValuePair<string, string>( "access_point_name", ap.Name ) );

            newEvent.Properties = properties;

            this.ForwardEventToVx( newEvent );
        }

        /// <summary>
        /// Sets the state of a test alarm by index and injects an alarm situation when the state
        /// changed; an index past the list end does nothing.
        /// </summary>
        public bool SetAlarmState( int alarmIndex, ACSAlarmState state )
        {
            List<ACSAlarm> alarmList = this.GetAlarmList();
            if( alarmList.Count > alarmIndex )
            {
                ACSAlarm alarm = alarmList[ alarmIndex ];

                if( alarm.State != state )
                {
                    alarm.State = state;
                    this.EventAlarmStateChange( alarm );
                }
            }

            return false;
        }

        /// <summary>
        /// Maps inactive states, acknowledged or not, to "system/alarm_inactive" and active states
        /// to "system/alarm_active"; other states leave SituationType unset, and ForwardEventToVx
        /// then finds no situation and sends nothing.
        /// </summary>
        private void EventAlarmStateChange( ACSAlarm alarm )
        {
            NewEvent newEvent = new NewEvent();

            if( alarm.State == ACSAlarmState.INACTIVE || alarm.State == ACSAlarmState.UNACK_INACTIVE )
            {
                newEvent.SituationType = "system/alarm_inactive";
            }
            else if( alarm.State == ACSAlarmState.ACTIVE || alarm.State == ACSAlarmState.UNACK_ACTIVE )
            {
                newEvent.SituationType = "system/alarm_active";
            }

            newEvent.GeneratorDeviceId = _vxSettings.IntegrationId;
            newEvent.SourceDeviceId = _vxSettings.IntegrationId;
            newEvent.Time = DateTime.UtcNow;

            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

            properties.Add( new KeyValuePair<string, string>( "alarm_id", alarm.Id ) );

            int alarmIndex = 0;
            // The index is 1 when the alarm Id contains the character "2" and 0 otherwise; for the
            // test ids "uuid:alarm1" and "uuid:alarm2" that gives 0 and 1.
            if( alarm.Id.Contains( "2" ) )
            {
                alarmIndex = 1;
            }

            properties.Add( new KeyValuePair<string, string>( "alarm_index", alarmIndex.ToString() ) );

            properties.Add( new KeyValuePair<string, string>( "alarm_name", alarm.Name ) );

            newEvent.Properties = properties;

            this.ForwardEventToVx( newEvent );
        }

        /// <summary>
        /// Changes the trace level at run time and passes it on to the access-side wrapper when one
        /// exists.
        /// </summary>
        public void SetDebug( int level )
        {
            _debugLevel = level;
            if( _feenicsWrapper != null )
            {
                _feenicsWrapper.SetDebugLevel( _debugLevel );
            }
        }

        /// <summary>
        /// With an empty filter, lists every cached camera's number, name and id; otherwise reports
        /// the first camera whose name contains the text, case-sensitive. No match, or a null
        /// cache, throws and is caught, returning the "Not Found" text.
        /// </summary>
        public string GetDataSourceInfo( string partialCameraName )
        {
            String info = String.Empty;
            try
            {
                lock( _vxSystemLock )
                {
                    if( String.IsNullOrEmpty( partialCameraName ) )
                    {
                        foreach( DataSource source in _datasources )
                        {
                            info += "Camera " + source.Number + " : " + source.Name + "\r\n";
                            info += "Id   : " + source.Id + "\r\n";
                        }
                    }
                    else
                    {
                        DataSource source = _datasources.Find( x => x.Name.Contains( partialCameraName ) );
                        info += "Camera " + source.Number + " : " + source.Name + "\r\n";
                        info += "Id   : " + source.Id + "\r\n";
                    }
                }
            }
            catch
            {
                info = "Camera " + partialCameraName + "  Not Found";
            }

            return info;
        }

        /// <summary>
        /// Same behaviour as GetDataSourceInfo for the cached monitors.
        /// </summary>
        public string GetMonitorInfo( string partialMonitorName )
        {
            String info = String.Empty;
            try
            {
                lock( _vxSystemLock )
                {
                    if( String.IsNullOrEmpty( partialMonitorName ) )
                    {
                        foreach( VxSdkNet.Monitor source in _monitors )
                        {
                            info += "Monitor " + source.Number + " : " + source.Name + "\r\n";
                            info += "Id   : " + source.Id + "\r\n";
                        }
                    }
                    else
                    {
                        VxSdkNet.Monitor source = _monitors.Find( x => x.Name.Contains( partialMonitorName ) );
                        info += "Monitor " + source.Number + " : " + source.Name + "\r\n";
                        info += "Id   : " + source.Id + "\r\n";
                    }
                }
            }
            catch
            {
                info = "Monitor " + partialMonitorName + "  Not Found";
            }

            return info;
        }

        /// <summary>
        /// Returns the Type of every cached situation, or null when the cache is not loaded.
        /// </summary>
        public string[] GetSituationTypes()
        {
            string[] situationTypes = null;
            lock( _vxSystemLock )
            {
                if( _situations != null )
                {
                    situationTypes = new string[ _situations.Count ];
                    int i = 0;
                    foreach( Situation situation in _situations )
                    {
                        situationTypes[ i] = situation.Type; 
                        i++;
                    }
                }
            }
            return situationTypes;
        }

        /// <summary>
        /// Lists the access side's applications, optionally filtered by a case-insensitive
        /// substring of their names. With appOnly, each application's notes are listed instead of
        /// its event types and keys.
        /// </summary>
        public string GetAccessXpertEventInformation( String appFilter = "", bool appOnly = false )
        {
            string evtInfo = String.Empty;

            if( _feenicsWrapper != null )
            {
                Dictionary<AppInfo, List<EventTypeInfo>> eventInfo = _feenicsWrapper.GetEventInfo( false );
                if( eventInfo != null )
                {
                    foreach( KeyValuePair<AppInfo, List<EventTypeInfo>> app in eventInfo )
                    {
                        if( String.IsNullOrEmpty( appFilter ) || app.Key.CommonName.ToUpper().Contains( appFilter.ToUpper() ) )
                        {
                            evtInfo += "\r\n" + app.Key.CommonName;

                            if( appOnly )
                            {
                                foreach( NoteInfo nt in app.Key.Notes )
                                {
                                    evtInfo += "\r\n    " + nt.NoteText;
                                }

                                continue;
                            }

                            foreach( EventTypeInfo eti in app.Value )
                            {
                                evtInfo += "\r\n    " + eti.CommonName + "\t[" + eti.Key + "]";
                            }
                        }
                    }
                }
            }

            return evtInfo;
        }

        /// <summary>
        /// Fetches events for an application and event type straight from the wrapper and formats
        /// their times and messages; a null result gives the "No Polled Events" text.
        /// </summary>
        public string PollAccessXpertEvents( String app, String eventType )
        {
            string evtInfo = String.Empty;
            List<EventMessageData> messages = _feenicsWrapper.GetEvents( app, eventType );
 
            if( messages != null )
            {
                evtInfo = "Polled Events found " + messages.Count().ToString();
                foreach( EventMessageData evt in messages )
                {
                    evtInfo += "\r\n    " + evt.OccurredOn.ToString();
                    evtInfo += "\r\n    " + evt.MessageLong;
                    evtInfo += "\r\n";
                }
            }
            else
            {
                evtInfo = "No Polled Events found for Application " + app + "   EventType " + eventType;
            }

            return evtInfo;
        }

        /// <summary>
        /// Lists users whose username contains the text ignoring case, with last login and card
        /// numbers. The count in the header is of all users, not of matches. An empty filter
        /// matches every user; a null filter throws.
        /// </summary>
        public string ListUsers( String partialUserName )
        {
            String userInfo = String.Empty;
            List<UserInfo> users = _feenicsWrapper.GetUsers( false );
            if( users != null )
            {
                userInfo = "Users found " + users.Count().ToString();
                foreach( UserInfo user in users )
                {
                    if( user.Username.ToUpper().Contains( partialUserName.ToUpper() ) ) 
                    {
                        List<CardAssignmentInfo> cards = _feenicsWrapper.GetCardAssignments( user );
                        userInfo += "\r\n    " + user.Username;
                        userInfo += "\r\n    Last Login: " + user.LastLoginOn.ToString();
                        userInfo += "\r\n    Cards: ";
                        foreach( CardAssignmentInfo card in cards )
                        {
                            userInfo += card.DisplayCardNumber + " ";
                        }
                        userInfo += "\r\n";
                    }
                }
            }
            else
            {
                userInfo = "No Users found ";
            }

            return userInfo;
        }

        #region IACSServer implementation
        /// <summary>
        /// Each IACS method below first throws IOException when the wrapper is missing or not
        /// logged in, which tells the IPC caller the access side is unavailable. This one returns
        /// fixed descriptive text with status INITIALIZED and SupportsSetStatus false.
        /// </summary>
        public ACSTypes.ACSSystem GetSystem()
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS GetSystem called" );

            ACSTypes.ACSSystem system = new ACSTypes.ACSSystem();

            system.Description = "AccessXpert by Zallanex-Electric";
            system.Manufacturer = "Zallanex-Electric";
            system.ProductName = "AccessXpert";
            system.SupportsSetStatus = false;
            system.Status = ACSSystemStatus.INITIALIZED;

            return system;
        }

        /// <summary>
        /// Throws NotImplementedException for every status.
        /// </summary>
        public bool SetSystemStatus( ACSSystemStatus status )
        {
            Trace.WriteLineIf( _debugLevel > 1, "IACS SetSystemStatus called" );

            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the cached test alarms while alarm testing is on, creating the two on first use;
        /// otherwise it throws NotImplementedException.
        /// </summary>
        public List<ACSTypes.ACSAlarm> GetAlarmList()
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS GetAlarmList called" );
            if( _alarmTestEnabled )
            {
                if( _alarmList == null )
                {
                    ACSTypes.ACSAlarm alarm1 = new ACSTypes.ACSAlarm();
                    alarm1.Id = "uuid:alarm1";
                    alarm1.Name = "alarm 1";
                    alarm1.Type = AlarmType.INFORMATION;
                    alarm1.Controllable = false;
                    alarm1.State = ACSAlarmState.INACTIVE;

                    ACSTypes.ACSAlarm alarm2 = new ACSTypes.ACSAlarm();
                    alarm2.Id = "uuid:alarm2";
                    alarm2.Name = "alarm 2";
                    alarm2.Type = AlarmType.SECURITY;

                    alarm2.Controllable = false;
                    alarm2.State = ACSAlarmState.UNACK_ACTIVE;

                    _alarmList = new List<ACSTypes.ACSAlarm>();

                    _alarmList.Add( alarm1 );
                    _alarmList.Add( alarm2 );
                }

                return _alarmList;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Finds a test alarm by Id while testing is on and the list exists; returns null for an
        /// unknown Id, and throws NotImplementedException otherwise.
        /// </summary>
        public ACSTypes.ACSAlarm GetAlarm( string Id )
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS GetAlarm " + Id );
            if( _alarmTestEnabled && _alarmList != null )
            {
                return _alarmList.Find( x => x.Id == Id );
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// After the login check, throws NotImplementedException for every alarm.
        /// </summary>
        public bool AckAlarm( string alarmId )
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS AckAlarm " + alarmId );

            throw new NotImplementedException();
        }

        /// <summary>
        /// After the login check, throws NotImplementedException for every alarm and state.
        /// </summary>
        public bool SetAlarmState( string alarmId, Dranetia.AccessControlIPC.ACSTypes.ACSAlarmState state )
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS SetAlarmState " + state.ToString() );
            throw new NotImplementedException();
        }

        /// <summary>
        /// Maps every person from the access side to an ACSUser with the person's CommonName and
        /// Key; an exception is logged and the users collected so far are returned.
        /// </summary>
        public List<ACSUser> GetUserList()
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS GetUserList called" );

            List<ACSUser> acsUsers = new List<ACSUser>();

            try
            {
                List<PersonInfo> users = _feenicsWrapper.GetPeople(false);
                foreach( PersonInfo user in users )
                {
                    ACSUser acsUser = new ACSUser();
                    acsUser.Name = user.CommonName;
                    acsUser.Id = user.Key;
                    acsUsers.Add( acsUser );
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 1, "Exception in GetUserList: " + x.Message );
            }

            return acsUsers;
        }

        /// <summary>
        /// Looks up one person by Id and returns an ACSUser named with the person's GivenName,
        /// unlike GetUserList which uses CommonName; returns null when no person is found.
        /// </summary>
        public ACSUser GetUser( string Id )
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS Getuser " + Id );

            ACSUser acsUser = null;

            PersonInfo user = _feenicsWrapper.GetPerson( Id, false );
            if( user != null )
            {
                acsUser = new ACSUser();
                acsUser.Id = Id;
                acsUser.Name = user.GivenName;
            }

            return acsUser;
        }

        /// <summary>
        /// Returns the raw image bytes for the id, or null when the wrapper finds no image.
        /// </summary>
        public byte[] GetUserImage( string imageId )
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS GetUserImage " + imageId );

            ImageInfo imageInfo = _feenicsWrapper.GetPersonImage( imageId );
            if( imageInfo != null )
            {
                return imageInfo.Image;
            }

            return null;
        }

        /// <summary>
        /// After the login check, throws NotImplementedException.
        /// </summary>
        public List<ACSIcon> GetIconList()
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS GetIconList called" );
            throw new NotImplementedException();
        }

        /// <summary>
        /// After the login check, throws NotImplementedException for every Id.
        /// </summary>
        public ACSIcon GetIcon( string Id )
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 1, "IACS GetIcon " + Id );
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the cached door list itself when it exists, so callers share and can change the
        /// same objects. Otherwise it builds a new list from the readers the wrapper treats as
        /// doors, with ids, names, associated cameras and status; that list is not stored here, and
        /// callers assign it to _accessPointList.
        /// </summary>
        public List<ACSTypes.ACSAccessPoint> GetAccessPointList()
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            lock( _axDoorLock )
            {
                if( _accessPointList != null ) {
                    return _accessPointList; 
                }
            }

            Trace.WriteLineIf( _debugLevel > 2, "IACS GetAccessPointList called" );

            List<ACSTypes.ACSAccessPoint> accessPointList = new List<ACSTypes.ACSAccessPoint>();

            // Each door is comprised of two readers.  The in and out readers.  Ergo doors require X2 readers.
            // The in reader (first RRE) is the one we are after.

            List<MercuryReaderInfo> readers = _feenicsWrapper.GetReaders();
            // Readers that IsDoor rejects are skipped, so the list can be shorter than the reader
            // list.
            foreach( MercuryReaderInfo reader in readers )
            {
                if( _feenicsWrapper.IsDoor( reader ) )
                {
                    ACSTypes.ACSAccessPoint accessPoint = new ACSTypes.ACSAccessPoint();

                    accessPoint.DeviceType = AccessPointDevice.DEVICE_TYPE_DOOR; // Type
                    accessPoint.Id = reader.Key;                                 // Index
                    accessPoint.Name = reader.CommonName;                        // Name
                    accessPoint.AssociatedCameras = this.GetAssociatedCameras( reader.Key );

                    accessPoint.Status = GetDoorStatus( reader );

                    if( _debugLevel > 3 && accessPoint.Status != ACSAccessPointStatus.CLOSED )
                    {
                        Trace.WriteLineIf( _debugLevel > 3, reader.CommonName + " Status: " + accessPoint.Status.ToString() );
                    }

                    accessPointList.Add( accessPoint );
                }
            }

            return accessPointList;
        }

        /// <summary>
        /// Rebuilds the door list from the access side and merges it into the cache: existing doors
        /// get the new Status only, new doors are appended, and doors no longer reported are
        /// removed. Names and camera associations of existing doors are not refreshed. The remote
        /// reads happen before the lock, so the lock is held only for the merge.
        /// </summary>
        public void UpdateAccessPointList()
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            List<ACSAccessPoint> updatedAccessPointList = new List<ACSTypes.ACSAccessPoint>();


            // Each door is comprised of two readers.  The in and out readers.  Ergo doors require X2 readers.
            // The in reader (first RRE) is the one we are after.

            List<MercuryReaderInfo> readers = _feenicsWrapper.GetReaders();
            foreach( MercuryReaderInfo reader in readers )
            {
                if( _feenicsWrapper.IsDoor( reader ) )
                {
                    ACSTypes.ACSAccessPoint accessPoint = new ACSTypes.ACSAccessPoint();

                    accessPoint.DeviceType = AccessPointDevice.DEVICE_TYPE_DOOR; // Type
                    accessPoint.Id = reader.Key;                                 // Index
                    accessPoint.Name = reader.CommonName;                        // Name
                    accessPoint.AssociatedCameras = GetAssociatedCameras( reader.Key );

                    accessPoint.Status = GetDoorStatus( reader );

                    updatedAccessPointList.Add( accessPoint );
                }
            }

            // The removal loop walks a ToList copy, so Remove can change _accessPointList during
            // iteration without an enumeration error.
            lock( _axDoorLock )
            {
                // Update or insert new state
                foreach( ACSAccessPoint accessPoint in updatedAccessPointList )
                {
                    try
                    {
                        ACSAccessPoint currentAccessPoint = _accessPointList.Find( x => x.Id == accessPoint.Id );
 
                        if( currentAccessPoint != null )
                        {
                            currentAccessPoint.Status = accessPoint.Status;
                        }
                        else
                        {
                            _accessPointList.Add( accessPoint );
                        }
                    }
                    catch
                    {
                        _accessPointList.Add( accessPoint );
                    }
                }

                // Remove any deleted doors
                foreach( ACSAccessPoint accessPoint in _accessPointList.ToList() )
                {
                    try
                    {
                        ACSAccessPoint updatedPt = updatedAccessPointList.Find( x => x.Id == accessPoint.Id );
                        if( updatedPt == null )
                        {
                            _accessPointList.Remove( accessPoint );
                        }
                    }
                    catch
                    {
                        _accessPointList.Remove( accessPoint );
                    }
                }
            }
        }

        /// <summary>
        /// Returns camera ids whose association names this reader as peripheral, regardless of
        /// event type; associations without a peripheral are not included. Missing association
        /// configuration throws inside the try and yields an empty list.
        /// </summary>
        private List<string> GetAssociatedCameras( string readerId )
        {
            List<string> cameras = new List<string>();
            {
                try
                {
                    foreach( CameraAssociation ca in _cameraAssociations.CameraAssociation )
                    {
                        if( !string.IsNullOrEmpty( ca.ACSPeripheral ) )
                        {
                            if( readerId == ca.ACSPeripheral )
                            {
                                cameras.Add( ca.CameraId );
                            }
                        }
                    }
                }
                catch( Exception )
                {
                    Trace.WriteLineIf( _debugLevel > 2, "Exception getting Associated Cameras to reader " + readerId );
                }
            }
            return cameras;
        }

        /// <summary>
        /// Works out a door's status from its reader status. The mode sets UNLOCKED or LOCKED, then
        /// each set flag overrides in order: tamper, door contact fault, forced, held open, REX
        /// fault. For example, mode "Card Only" with DoorForcedOpen and RexFaulted both true ends
        /// as FAULTED, because the REX check comes last. With no recognized mode and no flags the
        /// status stays UNDEF.
        /// </summary>
        public ACSAccessPointStatus GetDoorStatus( MercuryReaderInfo reader )
        {
            ACSAccessPointStatus status = ACSAccessPointStatus.UNDEF;

            try
            {
                ReaderStatusItem readerStatus = ( ReaderStatusItem )reader.Status;

                // Check Locked Status
                string mode = readerStatus.Mode.ToUpper();
                // "UNLOCK" is tested first because "UNLOCKED" also contains "LOCKED".
                if( mode.Contains( "UNLOCK" ) )
                {
                    status = ACSAccessPointStatus.UNLOCKED;
                }
                else if( mode.Contains( "LOCKED" ) || mode.Contains( "CARD" ) || mode.Contains( "PIN" ) )
                {
                    status = ACSAccessPointStatus.LOCKED;
                }

                // Check Faults 
                if( readerStatus.IsTampered != null )
                {
                    if( ( bool )readerStatus.IsTampered )
                    {
                        status = ACSAccessPointStatus.FAULTED;
                    }
                }
                if( readerStatus.DoorContactFaulted != null )
                {
                    if( ( bool )readerStatus.DoorContactFaulted )
                    {
                        status = ACSAccessPointStatus.FAULTED;
                    }
                }
                if( readerStatus.DoorForcedOpen != null )
                {
                    if( ( bool )readerStatus.DoorForcedOpen )
                    {
                        status = ACSAccessPointStatus.FORCED;
                    }
                }
                if( readerStatus.DoorHeldOpen != null )
                {
                    if( ( bool )readerStatus.DoorHeldOpen )
                    {
                        status = ACSAccessPointStatus.PROPPED;
                    }
                }
                if( readerStatus.RexFaulted != null )
                {
                    if( ( bool )readerStatus.RexFaulted )
                    {
                        status = ACSAccessPointStatus.FAULTED;
                    }
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception in GetDoorStatus: " + x.Message );
            }

            Trace.WriteLineIf( _debugLevel > 1, "Door " + reader.CommonName + " Status: " + status.ToString() );
            return status;
        }

        /// <summary>
        /// Decodes a hardware status event's payload and reads the fields inside its "Status"
        /// object in payload order. Mode sets UNLOCKED or LOCKED; the first true fault, forced or
        /// held-open flag sets its status and ends the scan, so later fields, Mode included, are
        /// not read. For example, Mode "Unlocked" followed by DoorHeldOpen true gives PROPPED.
        /// Without a Status object the result is UNDEF.
        /// </summary>
        public ACSAccessPointStatus GetDoorStatusFromEvent( EventMessageData eventMessage )
        {
            ACSAccessPointStatus status = ACSAccessPointStatus.UNDEF;
            try
            {
                ExpandoObject info = Convert.FromBase64String( eventMessage.EventDataBsonBase64 ).FromBson<System.Dynamic.ExpandoObject>();
                if( info != null )
                {
                    foreach( KeyValuePair<string, object> kvp in info )
                    {
                        Trace.WriteLineIf( _debugLevel > 1, String.Format( "   {0} - {1}", kvp.Key, kvp.Value ) );

                        if( kvp.Key == "Status" && kvp.Value is ExpandoObject )
                        {
                            foreach( KeyValuePair<string, object> kvpEmbedded in ( ExpandoObject )kvp.Value )
                            {
                                Trace.WriteLineIf( _debugLevel > 1, String.Format( "       {0} - {1}", kvpEmbedded.Key, kvpEmbedded.Value ) );
                                if( kvpEmbedded.Key == "Mode" )
                                {
                                    if( kvpEmbedded.Value.ToString().ToUpper().Contains( "UNLOCKED" ) )
                                    {
                                        status = ACSAccessPointStatus.UNLOCKED;
                                    }
                                    else if( kvpEmbedded.Value.ToString().ToUpper().Contains( "LOCKED" ) || 
                                             kvpEmbedded.Value.ToString().ToUpper().Contains( "CARD" ) || 
                                             kvpEmbedded.Value.ToString().ToUpper().Contains("PIN") )
                                    {
                                        status = ACSAccessPointStatus.LOCKED;
                                    }
                                }
                                // Check Faults 
                                if( kvpEmbedded.Key == "IsTampered" || kvpEmbedded.Key == "DoorContactFaulted" || kvpEmbedded.Key == "RexFaulted" )
                                {
                                    // Flag values are compared as text, so only values printing as
                                    // "true" in any case count.
                                    if( kvpEmbedded.Value.ToString().ToUpper() == "TRUE" )
                                    {
                                        status = ACSAccessPointStatus.FAULTED;
                                        Trace.WriteLineIf( _debugLevel > 1, kvpEmbedded.Key );
                                        break;
                                    }
                                }
                                if( kvpEmbedded.Key == "DoorForcedOpen" )
                                {
                                    if( kvpEmbedded.Value.ToString().ToUpper() == "TRUE" )
                                    {
                                        status = ACSAccessPointStatus.FORCED;
                                        Trace.WriteLineIf( _debugLevel > 1, kvpEmbedded.Key );
                                        break;
                                    }
                                }
                                if( kvpEmbedded.Key == "DoorHeldOpen" )
                                {
                                    if( kvpEmbedded.Value.ToString().ToUpper() == "TRUE" )
                                    {
                                        status = ACSAccessPointStatus.PROPPED;
                                        Trace.WriteLineIf( _debugLevel > 1, kvpEmbedded.Key );
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "   event data is null" );
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception in GetDoorStatusFromEvent: " + x.Message );
            }

            return status;
        }

        /// <summary>
        /// Applies a requested door state on the access side, using the door Id as reader key:
        /// LOCKED resets the reader and UNLOCKED unlocks it. Other states return false without any
        /// call, and exceptions are logged and return false.
        /// </summary>
        public bool SetAccessPointState( ACSAccessPoint condition )
        {
            if( _feenicsWrapper == null || !_feenicsWrapper.LoggedIn )
            {
                throw new IOException();
            }

            Trace.WriteLineIf( _debugLevel > 0, "IACS SetAccessPoint " + condition.Status.ToString() );

            try
            {
                MercuryReaderInfo reader = _feenicsWrapper.GetReader( condition.Id );

                if( condition.Status == ACSAccessPointStatus.LOCKED )
                {
                    _feenicsWrapper.ResetReader( reader );
                }
                else if( condition.Status == ACSAccessPointStatus.UNLOCKED )
                {
                    _feenicsWrapper.UnlockReader( reader );
                }
                else
                {
                    Trace.WriteLineIf( _debugLevel > 0, "IACS SetAccessPoint Unable to change state to " + condition.Status.ToString() );
                    return false;
                }
            }
            catch( Exception x )
            {
                Trace.WriteLineIf( _debugLevel > 0, "Exception in IACS SetAccessPoint: " + x.Message );
                return false;
            }

            return true;
        }
        #endregion IACSServer

        #region Dispose implementation
        /// <summary>
        /// Runs the full cleanup and suppresses the finalizer, whose own call would do nothing more
        /// than mark the object disposed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Sets _stopping and joins the worker threads before disposing the IPC server, the
        /// access-side wrapper and the video connection, so no thread is still using those objects
        /// when they go. Each Join waits for the thread's current step, which may include a slow
        /// remote call. A thread that already exited, such as a poll thread with nothing to poll,
        /// joins at once.
        /// </summary>
        protected virtual void Dispose( bool isDisposing )
        {
            if( alreadyDisposed ) { return; }

            if( isDisposing )
            {
                Trace.WriteLine( "Disposing of VxEventHandler" );
                // Must be set before the joins; the loops check it only between steps.
                _stopping = true;

                if( _refreshDataThread != null )
                {
                    _refreshDataThread.Join();
                }
                _refreshDataThread = null;

                if( _processEventsThread != null )
                {
                    _processEventsThread.Join();
                }
                _processEventsThread = null;

                if( _pollEventsThread != null )
                {
                    _pollEventsThread.Join();
                }
                _pollEventsThread = null;

                if( _executeScriptsThread != null )
                {
                    _executeScriptsThread.Join();
                }
                _executeScriptsThread = null;

                if( _testDoorThread != null )
                {
                    _testDoorRunning = false;
                    _testDoorThread.Join();
                    _testDoorThread = null;
                }

                if( _ipcServer != null )
                {
                    _ipcServer.Dispose();
                    _ipcServer = null;
                }

                if( _feenicsWrapper != null )
                {
                    _feenicsWrapper.Dispose();
                    _feenicsWrapper = null;
                }

                // The video connection is released under its lock so no caller of GetVxSystem uses
                // it while it is disposed.
                lock( _vxSystemLock )
                {
                    if( _vxSystem != null )
                    {
                        _vxSystem.Dispose();
                        _vxSystem = null;
                    }
                }
            }

            alreadyDisposed = true;
        }
        #endregion Dispose implementation
    }
}
