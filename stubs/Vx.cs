// Stand-in for the video management server and its SDK (namespace VxSdkNet). It is not the real
// SDK: it holds only the types and members that VxEvents calls, and a server of its own in memory,
// one for each address and port, seeded from <STUBS_DATA>/vx.json. It holds no licence for the
// integration: a login is let in only during a grace period, which ends 30 days after the first
// login on the data folder. Happenings at the server come in through <STUBS_DATA>/vx-inbox.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace VxSdkNet
{
    public static class Results
    {
        public enum Value
        {
            OK, Unknown, UnknownError, Unauthorized, NotFound, Conflict, LicenseError, LicenseExpired, LicenseGracePeriodActive,
            LicenseLibraryMissing, LicenseMissingOrCorruptedInfo, LicenseNotFound, LicenseNotSupported, LicenseNotValid
        }
    }

    public static class Filters
    {
        public enum Value { SituationType, BeginTime, EndTime, MaxResults }
    }

    public class InternalEvent
    {
        public enum EventType { LicenseGracePeriodExpired }

        public EventType Type;
    }

    /// <summary>
    /// An object of the server's state. Setting one of its properties changes the server and
    /// prints a line.
    /// </summary>
    public abstract class Record
    {
        internal VxServer Server;
        internal string Label;

        internal void Attach( VxServer server, string label )
        {
            Server = server;
            Label = label;
        }

        protected void Set<T>( ref T field, T value, [CallerMemberName] string name = null )
        {
            field = value;
            Server?.Print( Label + " " + name + " = " + ( value is IEnumerable<int> list ? string.Join( ",", list ) : Convert.ToString( value ) ) );
        }
    }

    public class NewSituation : Record
    {
        private bool _isAckNeeded, _autoAcknowledge, _audible, _popupBanner, _expandBanner, _log, _notify;
        private string _name;
        private int _severity;
        private List<int> _snoozeIntervals;

        public string Type;
        public string SourceDeviceId;
        public bool IsAckNeeded { get { return _isAckNeeded; } set { Set( ref _isAckNeeded, value ); } }
        public bool AutoAcknowledge { get { return _autoAcknowledge; } set { Set( ref _autoAcknowledge, value ); } }
        public bool ShouldAudiblyNotify { get { return _audible; } set { Set( ref _audible, value ); } }
        public bool ShouldPopupBanner { get { return _popupBanner; } set { Set( ref _popupBanner, value ); } }
        public bool ShouldExpandBanner { get { return _expandBanner; } set { Set( ref _expandBanner, value ); } }
        public bool ShouldLog { get { return _log; } set { Set( ref _log, value ); } }
        public bool ShouldNotify { get { return _notify; } set { Set( ref _notify, value ); } }
        public string Name { get { return _name; } set { Set( ref _name, value ); } }
        public int Severity { get { return _severity; } set { Set( ref _severity, value ); } }
        public List<int> SnoozeIntervals { get { return _snoozeIntervals; } set { Set( ref _snoozeIntervals, value ); } }
    }

    public class Situation : NewSituation { }

    public class NewDevice : Record
    {
        private int _port;
        private string _version;

        public string Name;
        public string Model;
        public string Ip;
        public bool ShouldAutoCommission;
        public Device.Types Type;
        public int Port { get { return _port; } set { Set( ref _port, value ); } }
        public string Version { get { return _version; } set { Set( ref _version, value ); } }
    }

    public class Device : NewDevice
    {
        public enum Types { Integration }

        public string Id;
    }

    public class NewEvent : Record
    {
        public string SituationType;
        public string GeneratorDeviceId;
        public string SourceDeviceId;
        public DateTime Time;
        public List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
    }

    public class Event : NewEvent
    {
        public enum AckStates { Unacknowledged, Auto, Manual }

        public string Id;
        public AckStates AckState;
        public DateTime AckTime;
        /// <summary>
        /// True where a subscription delivers a new event, false for an acknowledgement.
        /// </summary>
        public bool IsInitial;

        public Results.Value Acknowledge()
        {
            return Server.Acknowledge( this );
        }

        internal Event Copy( bool isInitial )
        {
            Event copy = ( Event )MemberwiseClone();
            copy.IsInitial = isInitial;
            return copy;
        }
    }

    public class NewBookmark
    {
        public string Description;
        public DateTime Time;
        public string DataSourceId;
    }

    public class Monitor : Record
    {
        public enum Layouts
        {
            Layout_1x1, Layout_1x2, Layout_2x1, Layout_2x2, Layout_2x3, Layout_3x2, Layout_3x3, Layout_4x3, Layout_4x4, Layout_5x5,
            Layout_1_plus_12, Layout_2_plus_8, Layout_3_plus_4, Layout_1_plus_5, Layout_1_plus_7, Layout_12_plus_1, Layout_8_plus_2,
            Layout_1_plus_1_plus_4, Layout_1_plus_4_bookmark_tall, Layout_1_plus_4_bookmark_wide
        }

        private Layouts _layout;

        public int Number;
        public string Name;
        public string Id;
        public List<MonitorCell> MonitorCells = new List<MonitorCell>();

        /// <summary>
        /// The monitor gets as many cells as the layout holds: 2x2 four, 1+5 six.
        /// </summary>
        public Layouts Layout
        {
            get { return _layout; }
            set
            {
                Set( ref _layout, value );
                int count = Regex.Matches( value.ToString(), @"(\d+)(x(\d+))?" ).Sum( m => int.Parse( m.Groups[ 1 ].Value ) * ( m.Groups[ 3 ].Success ? int.Parse( m.Groups[ 3 ].Value ) : 1 ) );
                while( MonitorCells.Count < count )
                {
                    MonitorCells.Add( new MonitorCell() );
                }
                MonitorCells.RemoveRange( count, MonitorCells.Count - count );
                this.AttachCells();
            }
        }

        internal void AttachCells()
        {
            for( int i = 0; i < MonitorCells.Count; i++ )
            {
                MonitorCells[ i ].Attach( Server, Label + " cell " + ( i + 1 ) );
            }
        }
    }

    public class MonitorCell : Record
    {
        private string _dataSourceId;
        private DateTime _time;
        private int _speed;
        internal bool Live = true;

        public string DataSourceId { get { return _dataSourceId; } set { Set( ref _dataSourceId, value ); } }
        public int Speed { get { return _speed; } set { Set( ref _speed, value ); } }

        /// <summary>
        /// The time that the cell plays; setting it leaves live video.
        /// </summary>
        public DateTime Time
        {
            get { return Live ? DateTime.UtcNow : _time; }
            set
            {
                Live = false;
                Set( ref _time, value );
            }
        }

        public void GoToLive()
        {
            Live = true;
            Server?.Print( Label + " live" );
        }

        public void Disconnect()
        {
            _dataSourceId = null;
            Server?.Print( Label + " disconnected" );
        }
    }

    public class DataSource
    {
        public int Number;
        public string Name;
        public string Id;
        public PtzController PTZController;
    }

    public class Preset
    {
        public string Name;
    }

    public class Pattern
    {
        public string Name;
    }

    public class PtzController : Record
    {
        public List<Preset> Presets = new List<Preset>();
        public List<Pattern> Patterns = new List<Pattern>();
        /// <summary>
        /// The presets and patterns triggered, in order.
        /// </summary>
        internal List<string> Triggered = new List<string>();

        public Results.Value TriggerPreset( Preset preset )
        {
            return this.Trigger( Presets.Contains( preset ), "preset " + preset.Name );
        }

        public Results.Value TriggerPattern( Pattern pattern )
        {
            return this.Trigger( Patterns.Contains( pattern ), "pattern " + pattern.Name );
        }

        /// <summary>
        /// Triggering here only records the preset or pattern name in Triggered and prints it. With
        /// the SDK, the trigger goes to the server and moves the camera.
        /// </summary>
        private Results.Value Trigger( bool known, string position )
        {
            if( !known ) { return Results.Value.NotFound; }
            lock( Server ) { Triggered.Add( position ); }
            Server.Print( Label + " " + position );
            return Results.Value.OK;
        }
    }

    public class VXSystem : IDisposable
    {
        private readonly VxServer _server;
        private bool _loggedIn;

        public VXSystem( string address, int port, bool useSSL, string appId )
        {
            // The useSSL and appId arguments are ignored in this stub, and no network link is ever
            // made. The SDK's client, by contrast, connects to the server over the network and
            // uses SSL when useSSL asks for it.
            _server = VxServer.For( address, port );
        }

        public event Action<InternalEvent> InternalEvent;

        /// <summary>
        /// Every member but Login needs the session that a login opens.
        /// </summary>
        private VxServer Server
        {
            get { return _loggedIn ? _server : throw new InvalidOperationException( "Not logged in" ); }
        }

        public Results.Value Login( string userName, string password )
        {
            Results.Value result = _server.Login( this, userName, password );
            _loggedIn = result == Results.Value.OK || result == Results.Value.LicenseGracePeriodActive;
            return result;
        }

        public DateTime GraceLicenseExpirationTime { get { return _server.GraceEnds; } }
        public List<Monitor> Monitors { get { return Server.Read( s => s.Monitors ); } }
        public List<DataSource> DataSources { get { return Server.Read( s => s.DataSources ); } }
        public List<Situation> Situations { get { return Server.Read( s => s.Situations ); } }
        public List<Device> Devices { get { return Server.Read( s => s.Devices ); } }

        public Results.Value AddDevice( NewDevice device ) { return Server.AddDevice( device ); }
        public Results.Value AddSituation( NewSituation situation ) { return Server.AddSituation( situation ); }
        public Results.Value DeleteSituation( Situation situation ) { return Server.DeleteSituation( situation ); }
        public Results.Value InjectEvent( NewEvent newEvent ) { return Server.Inject( newEvent ); }
        public Results.Value AddBookmark( NewBookmark bookmark ) { return Server.AddBookmark( bookmark ); }
        public List<Event> GetEvents( Dictionary<Filters.Value, string> filters ) { return Server.GetEvents( filters ); }

        /// <summary>
        /// From now on each new event, and each acknowledgement, of the situations' types is
        /// delivered to the callback on the stand-in's thread.
        /// </summary>
        public Results.Value SubscribeToEventsByType( Action<Event> callback, List<Situation> situations )
        {
            return Server.Subscribe( this, callback, situations.Select( s => s.Type ).ToList() );
        }

        public void Dispose()
        {
            _loggedIn = false;
            _server.Logout( this );
        }

        /// <summary>
        /// The grace period has ended: the session is over.
        /// </summary>
        internal void Expire()
        {
            _loggedIn = false;
            InternalEvent?.Invoke( new InternalEvent() { Type = VxSdkNet.InternalEvent.EventType.LicenseGracePeriodExpired } );
        }
    }

    /// <summary>
    /// The server: its seed, what has been added since, its sessions and subscriptions.
    /// </summary>
    internal class VxServer : Stubs.StubServer<VxServer>
    {
        public string Username;
        public string Password;
        public List<Monitor> Monitors;
        public List<DataSource> DataSources;
        public List<Situation> Situations;
        public List<Device> Devices = new List<Device>();
        public List<Event> Events = new List<Event>();
        public List<NewBookmark> Bookmarks = new List<NewBookmark>();
        /// <summary>
        /// Set at the first login from the data folder's record. Only a test's own call moves it.
        /// </summary>
        internal DateTime GraceEnds;
        internal List<VXSystem> Sessions = new List<VXSystem>();
        internal List<(VXSystem Owner, Action<Event> Callback, List<string> Types)> Subscriptions = new List<(VXSystem, Action<Event>, List<string>)>();

        public static VxServer For( string address, int port )
        {
            return For( address + ":" + port, "vx.json", server =>
            {
                server.Monitors.ForEach( m => { m.Attach( server, "monitor " + m.Number ); m.AttachCells(); } );
                server.DataSources.ForEach( d => d.PTZController?.Attach( server, "camera " + d.Number ) );
                server.Situations.ForEach( s => s.Attach( server, "situation " + s.Type ) );
            } );
        }

        protected override string Name { get { return "video"; } }

        protected override string Inbox { get { return "vx-inbox"; } }

        protected override bool Listening { get { lock( this ) { return Subscriptions.Count > 0; } } }

        /// <summary>
        /// The first login on the data folder, recorded there and never in the seed.
        /// </summary>
        private static DateTime GraceStart()
        {
            string record = Path.Combine( DataFolder, "vx-grace-start" );
            if( !File.Exists( record ) )
            {
                File.WriteAllText( record, DateTime.UtcNow.ToString( "o" ) );
            }
            return DateTime.Parse( File.ReadAllText( record ), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind );
        }

        public Results.Value Login( VXSystem system, string userName, string password )
        {
            if( userName != Username || password != Password ) { return Results.Value.Unauthorized; }

            lock( this )
            {
                if( GraceEnds == default( DateTime ) )
                {
                    GraceEnds = GraceStart().AddDays( 30 );
                }
                if( DateTime.UtcNow >= GraceEnds ) { return Results.Value.LicenseExpired; }
                Sessions.Add( system );
            }
            Print( "session opened, unlicensed: grace period until " + GraceEnds.ToString( "o" ) );
            this.Start();
            return Results.Value.LicenseGracePeriodActive;
        }

        public void Logout( VXSystem system )
        {
            bool open;
            lock( this )
            {
                open = Sessions.Remove( system );
                Subscriptions.RemoveAll( s => s.Owner == system );
            }
            if( open ) { Print( "session closed" ); }
        }

        /// <summary>
        /// Ends every session once the grace period is over, then reads the inbox.
        /// </summary>
        protected override void Tick()
        {
            VXSystem[] expired = new VXSystem[ 0 ];
            lock( this )
            {
                if( Sessions.Count > 0 && DateTime.UtcNow >= GraceEnds )
                {
                    expired = Sessions.ToArray();
                    Sessions.Clear();
                    Subscriptions.Clear();
                }
            }
            foreach( VXSystem system in expired )
            {
                Print( "licence grace period expired, session ended" );
                system.Expire();
            }
            base.Tick();
        }

        public Results.Value AddDevice( NewDevice newDevice )
        {
            Device device = JObject.FromObject( newDevice ).ToObject<Device>();
            device.Id = Guid.NewGuid().ToString();
            device.Attach( this, "device " + device.Name );
            lock( this ) { Devices.Add( device ); }
            Print( "device added " + device.Name + " " + device.Ip + ":" + device.Port + " id " + device.Id );
            return Results.Value.OK;
        }

        public Results.Value AddSituation( NewSituation newSituation )
        {
            Situation situation = JObject.FromObject( newSituation ).ToObject<Situation>();
            situation.Attach( this, "situation " + situation.Type );
            lock( this )
            {
                if( Situations.Any( s => s.Type == situation.Type ) ) { return Results.Value.Conflict; }
                Situations.Add( situation );
            }
            Print( "situation added " + situation.Type + " \"" + situation.Name + "\" severity " + situation.Severity + " source " + situation.SourceDeviceId );
            return Results.Value.OK;
        }

        public Results.Value DeleteSituation( Situation situation )
        {
            lock( this )
            {
                if( Situations.RemoveAll( s => s.Type == situation.Type ) == 0 ) { return Results.Value.NotFound; }
            }
            Print( "situation deleted " + situation.Type );
            return Results.Value.OK;
        }

        public Results.Value Inject( NewEvent newEvent )
        {
            Event stored = new Event()
            {
                Id = Guid.NewGuid().ToString(),
                SituationType = newEvent.SituationType,
                GeneratorDeviceId = newEvent.GeneratorDeviceId,
                SourceDeviceId = newEvent.SourceDeviceId,
                Time = newEvent.Time,
                Properties = newEvent.Properties.ToList()
            };
            stored.Attach( this, "event " + stored.Id );
            lock( this )
            {
                if( !Situations.Any( s => s.Type == stored.SituationType ) ) { return Results.Value.NotFound; }
                Events.Add( stored );
            }
            Print( "event injected " + stored.SituationType + " " + string.Join( " ", stored.Properties.Select( p => p.Key + "=" + p.Value ) ) + " (id " + stored.Id + ", time " + stored.Time.ToString( "o" ) + ")" );
            this.Deliver( stored, true );
            return Results.Value.OK;
        }

        public Results.Value Acknowledge( Event handle )
        {
            Event stored = Read( s => s.Events.Where( e => e.Id == handle.Id ) ).FirstOrDefault();
            if( stored == null ) { return Results.Value.NotFound; }
            lock( this )
            {
                stored.AckState = handle.AckState = Event.AckStates.Manual;
                stored.AckTime = handle.AckTime = DateTime.UtcNow;
            }
            Print( "event acknowledged " + stored.SituationType + " (id " + stored.Id + ")" );
            this.Deliver( stored, false );
            return Results.Value.OK;
        }

        public Results.Value Subscribe( VXSystem system, Action<Event> callback, List<string> types )
        {
            lock( this ) { Subscriptions.Add( ( system, callback, types ) ); }
            Print( "subscribed to " + string.Join( ", ", types ) );
            return Results.Value.OK;
        }

        private void Deliver( Event stored, bool isInitial )
        {
            foreach( var subscription in Read( s => s.Subscriptions ) )
            {
                if( subscription.Types.Contains( stored.SituationType ) )
                {
                    Event copy = stored.Copy( isInitial );
                    Post( () => subscription.Callback( copy ) );
                }
            }
        }

        /// <summary>
        /// The events of the SituationType filter whose times lie within BeginTime and EndTime, at
        /// most MaxResults of them.
        /// </summary>
        public List<Event> GetEvents( Dictionary<Filters.Value, string> filters )
        {
            Func<Filters.Value, string> filter = f => filters.TryGetValue( f, out string value ) ? value : null;
            Func<Filters.Value, DateTime, DateTime> time = ( f, none ) => filter( f ) == null ? none
                : DateTime.Parse( filter( f ), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal );
            DateTime begin = time( Filters.Value.BeginTime, DateTime.MinValue );
            DateTime end = time( Filters.Value.EndTime, DateTime.MaxValue );
            string type = filter( Filters.Value.SituationType );
            int most = int.Parse( filter( Filters.Value.MaxResults ) ?? int.MaxValue.ToString() );
            return Read( s => s.Events.Where( e => ( type == null || e.SituationType == type ) && e.Time >= begin && e.Time <= end ).Take( most ).Select( e => e.Copy( false ) ) );
        }

        public Results.Value AddBookmark( NewBookmark bookmark )
        {
            lock( this )
            {
                if( !DataSources.Any( d => d.Id == bookmark.DataSourceId ) ) { return Results.Value.NotFound; }
                Bookmarks.Add( bookmark );
            }
            Print( "bookmark added on " + bookmark.DataSourceId + " at " + bookmark.Time.ToString( "o" ) + ": " + bookmark.Description );
            return Results.Value.OK;
        }

        /// <summary>
        /// A new event {SituationType, Properties (an object of key: value), Time}, or
        /// {"Acknowledge": "event id"}.
        /// </summary>
        public override void Apply( JObject happening )
        {
            Results.Value result;
            if( happening[ "Acknowledge" ] != null )
            {
                result = Acknowledge( new Event() { Id = ( string )happening[ "Acknowledge" ] } );
            }
            else
            {
                NewEvent newEvent = new NewEvent();
                newEvent.SituationType = ( string )happening[ "SituationType" ];
                newEvent.Time = happening[ "Time" ]?.ToObject<DateTime>().ToUniversalTime() ?? DateTime.UtcNow;
                newEvent.Properties = ( ( JObject )happening[ "Properties" ] ?? new JObject() ).Properties().Select( p => new KeyValuePair<string, string>( p.Name, ( string )p.Value ) ).ToList();
                result = Inject( newEvent );
            }
            if( result != Results.Value.OK ) { throw new KeyNotFoundException( "Refused: " + result ); }
        }
    }
}
