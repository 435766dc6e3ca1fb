/*
 * Builds one running service per test. Each Rig takes the next target number and derives a video
 * port and an access host URL from it, picks a free IPC port, and gets the VxServer and KeepServer
 * for those addresses. By default it also starts a VxEventHandler with the shipped settings
 * pointed at those servers. Tests then feed happenings into the servers, poll their state with
 * Until and talk to the IPC server with Call; Dispose disposes the handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Feenics.Keep.WebApi.Wrapper;
using Newtonsoft.Json.Linq;
using VxSdkNet;
using XMLUtilities;
using Xunit;

[assembly: CollectionBehavior( MaxParallelThreads = -1 )]

namespace VxEvents.Tests
{
    /// <summary>
    /// The service as the start joins it: the shipped settings file read section by section, with
    /// its targets moved to fresh stand-in servers and a free IPC port.
    /// </summary>
    sealed class Rig : IDisposable
    {
        /// <summary>
        /// Shared by all rigs in the process; Interlocked.Increment gives each rig a distinct
        /// number even when tests run in parallel.
        /// </summary>
        private static int _lastTarget;

        /// <summary>
        /// The video port is 20000 plus the rig's number, for example 20001 for the first rig.
        /// </summary>
        public readonly int VideoPort;
        public readonly string HostUrl;
        public readonly int IpcPort;
        public readonly VxServer Vx;
        public readonly KeepServer Keep;
        public VideoXpertSettings Video;
        public AccessXpertSettings Access;
        public AccessControlServerSettings Ipc;
        public EventConfiguration Events;
        /// <summary>
        /// Set by Start, and replaced by each later Start.
        /// </summary>
        public VxEventHandler Handler;

        /// <summary>
        /// A fresh data folder for the run, so that the licence grace period starts with it.
        /// </summary>
        static Rig()
        {
            // A static constructor runs once per type, so all rigs in the run share this folder.
            string data = Directory.CreateTempSubdirectory( "vxevents-" ).FullName;
            foreach( string seed in Directory.GetFiles( Path.Combine( AppContext.BaseDirectory, "seed" ) ) )
            {
                File.Copy( seed, Path.Combine( data, Path.GetFileName( seed ) ) );
            }
            // The folder's path is published through the STUBS_DATA environment variable.
            Environment.SetEnvironmentVariable( "STUBS_DATA", data );
            // The folder is removed when the process exits.
            AppDomain.CurrentDomain.ProcessExit += ( sender, args ) => Directory.Delete( data, true );
        }

        public Rig( Action<Rig> prepare = null, bool start = true )
        {
            int target = Interlocked.Increment( ref _lastTarget );
            VideoPort = 20000 + target;
            HostUrl = "http://127.0.0.1:8080/test" + target;
            // Binding port 0 lets the system pick a free port, and the listener is stopped at once
            // so that the handler can bind that port.
            TcpListener free = new TcpListener( IPAddress.Loopback, 0 );
            free.Start();
            IpcPort = ( ( IPEndPoint )free.LocalEndpoint ).Port;
            free.Stop();
            Vx = VxServer.For( "127.0.0.1", VideoPort );
            Keep = KeepServer.For( HostUrl );
            if( start )
            {
                this.Start( prepare );
            }
        }

        public void Start( Action<Rig> prepare = null )
        {
            // The settings file is reloaded on each Start, so a restart begins again from the
            // shipped values.
            XElement settings = XElement.Load( Path.Combine( AppContext.BaseDirectory, "VxEventsSettings.xml" ) );
            Video = Program.Section<VideoXpertSettings>( settings );
            Access = Program.Section<AccessXpertSettings>( settings );
            Ipc = Program.Section<AccessControlServerSettings>( settings );
            Events = Program.Section<EventConfiguration>( settings );
            // Only the targets are moved; every other setting is taken as shipped.
            Video.VxCorePort = VideoPort;
            Access.HostUrl = HostUrl;
            Ipc.Port = IpcPort;
            // prepare runs after the targets are set and before the handler exists, so it can
            // change the settings or the server data the handler will see when it starts.
            prepare?.Invoke( this );
            Handler = new VxEventHandler( Video, Access, Ipc, Program.Section<CustomSituations>( settings ), Events,
                                          Program.Section<CameraAssociations>( settings ), Program.Section<Scripts>( settings ) );
        }

        /// <summary>
        /// Waits for the access subscription and the video one, which follows 3 s after login.
        /// </summary>
        public Rig Ready()
        {
            Until( () => Keep.Read( s => s.Subscribers ).Count > 0 && Vx.Read( s => s.Subscriptions ).Count > 0 );
            // Returns the rig so that calls can be chained.
            return this;
        }

        public static void Until( Func<bool> condition, int seconds = 10 )
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before the timeout, so a condition that turns true at the
            // last moment still passes. Otherwise the check is retried every 50 ms until the given
            // number of seconds has passed.
            while( !condition() )
            {
                Assert.True( watch.Elapsed.TotalSeconds < seconds, "timed out waiting" );
                Thread.Sleep( 50 );
            }
        }

        /// <summary>
        /// A happening at the access server, as its inbox takes it.
        /// </summary>
        public void AtAccess( object happening )
        {
            Keep.Apply( JObject.FromObject( happening ) );
        }

        public void AtVideo( object happening )
        {
            Vx.Apply( JObject.FromObject( happening ) );
        }

        /// <summary>
        /// A card read at the front door by Alice, card 10452.
        /// </summary>
        public void CardRead( string eventTypeKey )
        {
            AtAccess( new { EventTypeKey = eventTypeKey, ObjectLinks = Links( "Person", "person-alice", "Controller", "controller-main", "Reader", "reader-front" ), EventData = new { DisplayedCardNumber = "10452" } } );
        }

        public static object[] Links( params string[] relationsAndKeys )
        {
            // Turns a flat list of relation and key pairs into link objects: four strings give two
            // links, and an odd last string is dropped by the integer division.
            return Enumerable.Range( 0, relationsAndKeys.Length / 2 ).Select( i => new { Relation = relationsAndKeys[ 2 * i ], LinkedObjectKey = relationsAndKeys[ 2 * i + 1 ] } ).ToArray<object>();
        }

        public Event VideoEvent( string situationType, int seconds = 10 )
        {
            Event found = null;
            // Returns the latest event of the given type, waiting up to the given number of
            // seconds for one to appear.
            Until( () => ( found = Vx.Read( s => s.Events ).LastOrDefault( e => e.SituationType == situationType ) ) != null, seconds );
            return found;
        }

        public Feenics.Keep.WebApi.Model.EventMessageData AccessEvent( string eventTypeKey )
        {
            Feenics.Keep.WebApi.Model.EventMessageData found = null;
            // Does the same for the access server, matching by event type key, with the default
            // ten-second wait.
            Until( () => ( found = Keep.Read( s => s.Events ).LastOrDefault( e => e.EventTypeKey == eventTypeKey ) ) != null );
            return found;
        }

        /// <summary>
        /// One JSON request line to the IPC server, and its answer.
        /// </summary>
        public JObject Call( string method, params object[] args )
        {
            // Opens a new connection for each call; if nothing listens on the port, the
            // constructor throws a SocketException.
            using( TcpClient client = new TcpClient( "127.0.0.1", IpcPort ) )
            {
                StreamWriter writer = new StreamWriter( client.GetStream() ) { AutoFlush = true };
                // The request carries Method and Args, and with no arguments Args is an empty
                // array.
                writer.WriteLine( new JObject() { [ "Method" ] = method, [ "Args" ] = JArray.FromObject( args ) }.ToString( Newtonsoft.Json.Formatting.None ) );
                // One line is read back and parsed as the answer.
                return JObject.Parse( new StreamReader( client.GetStream() ).ReadLine() );
            }
        }

        public void Dispose()
        {
            Handler?.Dispose();
        }
    }
}
