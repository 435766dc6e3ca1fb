// Stand-in for the access-control IPC library through which the video server calls into the
// access side (namespaces Dranetia.AccessControlIPC.*). It is not the real library: it holds only
// the types and members that VxEvents uses, and its server speaks plain TCP, SSL or not. Each line
// that a client sends is a JSON request {"Method": "<IACSServer member>", "Args": [...]}, answered
// by one JSON line {"Result": ...} or {"Error": "<exception type>: <message>"}, enums by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Dranetia.AccessControlIPC.ACSTypes;
using Dranetia.AccessControlIPC.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Dranetia.AccessControlIPC.ACSTypes
{
    public enum ACSSystemStatus { INITIALIZED }
    public enum ACSAlarmState { INACTIVE, ACTIVE, UNACK_INACTIVE, UNACK_ACTIVE }
    public enum AlarmType { INFORMATION, SECURITY }
    public enum ACSAccessPointStatus { UNDEF, OPENED, CLOSED, LOCKED, UNLOCKED, FORCED, PROPPED, FAULTED, BYPASS }
    public enum AccessPointDevice { DEVICE_TYPE_DOOR }

    public class ACSSystem
    {
        public string Description;
        public string Manufacturer;
        public string ProductName;
        public bool SupportsSetStatus;
        public ACSSystemStatus Status;
    }

    public class ACSAlarm
    {
        public string Id;
        public string Name;
        public AlarmType Type;
        public bool Controllable;
        public ACSAlarmState State;
    }

    public class ACSUser
    {
        public string Id;
        public string Name;
    }

    public class ACSIcon { }

    public class ACSAccessPoint
    {
        public string Id;
        public string Name;
        public AccessPointDevice DeviceType;
        public ACSAccessPointStatus Status;
        public List<string> AssociatedCameras = new List<string>();
    }
}

namespace Dranetia.AccessControlIPC.Interfaces
{
    /// <summary>
    /// What the video server asks of the access side.
    /// </summary>
    public interface IACSServer
    {
        ACSSystem GetSystem();
        bool SetSystemStatus( ACSSystemStatus status );
        List<ACSAlarm> GetAlarmList();
        ACSAlarm GetAlarm( string Id );
        bool AckAlarm( string alarmId );
        bool SetAlarmState( string alarmId, ACSAlarmState state );
        List<ACSUser> GetUserList();
        ACSUser GetUser( string Id );
        byte[] GetUserImage( string imageId );
        List<ACSIcon> GetIconList();
        ACSIcon GetIcon( string Id );
        List<ACSAccessPoint> GetAccessPointList();
        bool SetAccessPointState( ACSAccessPoint condition );
    }
}

namespace Dranetia.AccessControlIPC
{
    public class AccessControlIPCServer : IDisposable
    {
        private static readonly JsonSerializer Json = JsonSerializer.Create( new JsonSerializerSettings() { Converters = { new StringEnumConverter() } } );
        private readonly IACSServer _server;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>
        /// Listens on address:port from now until Dispose.
        /// </summary>
        public AccessControlIPCServer( IACSServer server, string address, int port, bool useSSL )
        {
            _server = server;
            _listener = new TcpListener( IPAddress.Parse( address ), port );
            _listener.Start();
            new Thread( this.Accept ) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while( true )
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock( _clients ) { _clients.Add( client ); }
                    new Thread( () => this.Serve( client ) ) { IsBackground = true }.Start();
                }
            }
            catch( SocketException )
            {
                // the listener was stopped
            }
        }

        private void Serve( TcpClient client )
        {
            try
            {
                StreamReader reader = new StreamReader( client.GetStream() );
                StreamWriter writer = new StreamWriter( client.GetStream() ) { AutoFlush = true };
                string line;
                while( ( line = reader.ReadLine() ) != null )
                {
                    writer.WriteLine( this.Answer( line ) );
                }
            }
            catch( Exception x ) when( x is IOException || x is ObjectDisposedException )
            {
                // the connection was closed
            }
            lock( _clients ) { _clients.Remove( client ); }
            client.Close();
        }

        private string Answer( string line )
        {
            JObject answer = new JObject();
            try
            {
                JObject request = JObject.Parse( line );
                string name = ( string )request[ "Method" ];
                MethodInfo method = typeof( IACSServer ).GetMethod( name ?? "" ) ?? throw new MissingMethodException( "IACSServer", name );
                JArray args = ( JArray )request[ "Args" ] ?? new JArray();
                object[] values = method.GetParameters().Select( ( p, i ) => args[ i ].ToObject( p.ParameterType, Json ) ).ToArray();
                object result = method.Invoke( _server, values );
                answer[ "Result" ] = result == null ? JValue.CreateNull() : JToken.FromObject( result, Json );
            }
            catch( Exception x )
            {
                Exception cause = x is TargetInvocationException && x.InnerException != null ? x.InnerException : x;
                answer[ "Error" ] = cause.GetType().Name + ": " + cause.Message;
            }
            return answer.ToString( Formatting.None );
        }

        public void Dispose()
        {
            _listener.Stop();
            lock( _clients )
            {
                foreach( TcpClient client in _clients )
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }
    }
}
