// Stand-in for the access-control server and its client library (namespaces
// Feenics.Keep.WebApi.*). It is not the real library: it holds only the types and members that
// VxEvents calls, and a server of its own in memory, one for each HostUrl, seeded from
// <STUBS_DATA>/keep.json. Happenings at the server come in through <STUBS_DATA>/keep-inbox.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Feenics.Keep.WebApi.EventSubscriberWrapper;
using Feenics.Keep.WebApi.Model;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Feenics.Keep.WebApi.Model
{
    public class BaseInfo
    {
        public string Key;
        public string CommonName;
        public ObjectLinkItem[] ObjectLinks = new ObjectLinkItem[ 0 ];
    }

    public class InstanceInfo : BaseInfo { }
    public class ControllerInfo : BaseInfo { }
    public class PeripheralInfo : BaseInfo { }

    public class PersonInfo : BaseInfo
    {
        public string GivenName;
    }

    public class UserInfo : BaseInfo
    {
        public string Username;
        public DateTime LastLoginOn;
    }

    public class MercuryReaderInfo : PeripheralInfo
    {
        public ReaderStatusItem Status;
    }

    public class ReaderStatusItem
    {
        public string Mode;
        public bool? IsTampered;
        public bool? DoorContactFaulted;
        public bool? DoorForcedOpen;
        public bool? DoorHeldOpen;
        public bool? RexFaulted;
    }

    public class AppInfo : BaseInfo
    {
        public string ApiKey;
        public NoteInfo[] Notes = new NoteInfo[ 0 ];
        [JsonProperty] internal List<EventTypeInfo> EventTypes = new List<EventTypeInfo>();
    }

    public class NoteInfo
    {
        public string NoteText;
    }

    public class EventTypeInfo : BaseInfo
    {
        public int Priority;
        public string MessageTemplateLong;
        public string MessageTemplateShort;
        [JsonProperty] internal MonikerItem Moniker;
    }

    public class MonikerItem
    {
        public string Namespace;
        public string Nickname;

        internal bool Is( MonikerItem other )
        {
            return other != null && other.Namespace == Namespace && other.Nickname == Nickname;
        }
    }

    public class CardAssignmentInfo
    {
        public string DisplayCardNumber;
        [JsonProperty] internal string PersonKey;
    }

    public class ImageInfo
    {
        public byte[] Image;
        [JsonProperty] internal string OwnerKey;
        [JsonProperty] internal string Category;
    }

    public class ObjectLinkItem
    {
        public string Relation;
        public string LinkedObjectKey;
    }

    public class EventMessageData : BaseInfo
    {
        public string Href;
        public string EventTypeKey;
        public DateTime OccurredOn;
        public DateTime PublishedOn;
        public string MessageLong;
        public string MessageShort;
        public string EventDataBsonBase64;
        public List<AlarmAcknowledgementItem> AlarmAcknowledgements = new List<AlarmAcknowledgementItem>();
    }

    public class AlarmAcknowledgementItem
    {
        public bool CloseEvent;
        public DateTime CreatedOn;
        public string Comment;
    }

    public class SysInfo
    {
        public string ServerId;
        public string Version;
        public DateTime ServerTime;
    }
}

namespace Feenics.Keep.WebApi.Wrapper.Helpers
{
    public static class LinkExtensions
    {
        public static ObjectLinkItem AsObjectLink( this BaseInfo item, string relation )
        {
            return new ObjectLinkItem() { Relation = relation, LinkedObjectKey = item.Key };
        }
    }
}

namespace Feenics.Keep.WebApi.Wrapper
{
    public static class BsonExtensions
    {
        public static T FromBson<T>( this byte[] bson )
        {
            return BsonSerializer.Deserialize<T>( bson );
        }

        public static BsonDocument ToBsonDocumentFromBase64( this string base64 )
        {
            return BsonSerializer.Deserialize<BsonDocument>( Convert.FromBase64String( base64 ) );
        }
    }

    public class Client
    {
        private readonly KeepServer _server;
        private bool _loggedIn;

        /// <summary>
        /// The two further arguments, which VxEvents passes as null, are not used by the stand-in.
        /// </summary>
        public Client( string hostUrl, object unusedA, object unusedB )
        {
            _server = KeepServer.For( hostUrl );
        }

        /// <summary>
        /// Every call but GetSysInfo and LoginAsync needs a login.
        /// </summary>
        internal KeepServer Server
        {
            get { return _loggedIn ? _server : throw new UnauthorizedAccessException( "Not logged in" ); }
        }

        /// <summary>
        /// Answers as an asynchronous call does: a failure is carried by the task.
        /// </summary>
        private static Task<T> Call<T>( Func<T> work )
        {
            try { return Task.FromResult( work() ); }
            catch( Exception x ) { return Task.FromException<T>( x ); }
        }

        private Task<IEnumerable<T>> Query<T>( Func<KeepServer, IEnumerable<T>> query )
        {
            return Call<IEnumerable<T>>( () => Server.Read( query ) );
        }

        public Task<SysInfo> GetSysInfo()
        {
            return Call( () => new SysInfo() { ServerId = _server.SysInfo.ServerId, Version = _server.SysInfo.Version, ServerTime = DateTime.UtcNow } );
        }

        public Task<(bool, string)> LoginAsync( string instance, string userName, string password, string oneTimePassword, string newPassword, bool rememberMe )
        {
            _loggedIn = instance == _server.Instance.CommonName && userName == _server.Username && password == _server.Password;
            return Call( () => ( _loggedIn, _loggedIn ? null : "invalid_credentials" ) );
        }

        public Task<InstanceInfo> GetCurrentInstanceAsync()
        {
            return Call( () => Server.Instance );
        }

        public Task<IEnumerable<UserInfo>> GetUsersAsync( InstanceInfo instance )
        {
            return Query( s => s.Users );
        }

        public Task<IEnumerable<PersonInfo>> GetPeopleAsync( InstanceInfo instance, int page, int pageSize )
        {
            return Query( s => s.People.Skip( page * pageSize ).Take( pageSize ) );
        }

        public Task<IEnumerable<CardAssignmentInfo>> GetCardAssignmentsForPersonAsync( PersonInfo person )
        {
            return Query( s => s.CardAssignments.Where( c => c.PersonKey == person.Key ) );
        }

        public Task<ImageInfo> GetImageByCategoryAsync( BaseInfo item, string category )
        {
            return Call( () => Server.Read( s => s.Images.Where( i => i.OwnerKey == item.Key && i.Category == category ) ).FirstOrDefault() );
        }

        public Task<IEnumerable<ControllerInfo>> GetControllersAsync( InstanceInfo instance )
        {
            return Query( s => s.Controllers );
        }

        /// <summary>
        /// A controller's peripherals are the readers that link to it.
        /// </summary>
        public Task<IEnumerable<PeripheralInfo>> GetPeripheralsForControllerAsync( ControllerInfo controller )
        {
            return Query( s => s.Readers.Where( r => r.ObjectLinks.Any( l => l.Relation == "Controller" && l.LinkedObjectKey == controller.Key ) ).Cast<PeripheralInfo>() );
        }

        public Task<IEnumerable<MercuryReaderInfo>> GetMercuryReadersAsync( InstanceInfo instance )
        {
            return Query( s => s.Readers );
        }

        public Task<IEnumerable<AppInfo>> GetAppsAsync( InstanceInfo instance )
        {
            return Query( s => s.Apps );
        }

        public Task<AppInfo> GetAppByApiKeyAsync( InstanceInfo instance, string apiKey )
        {
            return Call( () => Server.App( a => a.ApiKey == apiKey ) );
        }

        public Task<IEnumerable<EventTypeInfo>> GetEventTypesAsync( AppInfo app )
        {
            return Query( s => s.App( a => a.Key == app.Key ).EventTypes );
        }

        public Task<EventTypeInfo> GetEventTypeForAppByMonikerAsync( AppInfo app, MonikerItem moniker )
        {
            return Call( () => Server.Read( s => s.App( a => a.Key == app.Key ).EventTypes.Where( t => moniker.Is( t.Moniker ) ) ).FirstOrDefault() );
        }

        public Task<AppInfo> AddAppAsync( InstanceInfo instance, AppInfo app )
        {
            return Call( () => Server.AddApp( app ) );
        }

        public Task<EventTypeInfo> AddEventTypeToAppAsync( AppInfo app, EventTypeInfo eventType )
        {
            return Call( () => Server.AddEventType( app, eventType ) );
        }

        public Task SetMonikerAsync( EventTypeInfo eventType, MonikerItem moniker )
        {
            return Call( () => Server.SetMoniker( eventType, moniker ) );
        }

        /// <summary>
        /// Keeps the events whose type is among forKeys and whose OccurredOn lies within
        /// startingOn and endingOn where given, a page of pageSize counted from page 0. The other
        /// filters are not kept by the stand-in.
        /// </summary>
        public Task<IEnumerable<EventMessageData>> GetEventsAsync( InstanceInfo instance, int page, int pageSize, bool rootSite, bool acknowledged
            , bool newestFirst, bool includeProperties, DateTime? startingOn, DateTime? endingOn, TimeSpan? sinceDuration, TimeSpan? ongoingDuration
            , int priorityValue, string[] forKeys )
        {
            return Query( s => s.Events.Where( e => forKeys.Contains( e.EventTypeKey )
                                                 && ( startingOn == null || e.OccurredOn >= startingOn )
                                                 && ( endingOn == null || e.OccurredOn <= endingOn ) )
                                        .Skip( page * pageSize ).Take( pageSize ) );
        }

        public Task<T> GetByHrefAsync<T>( string href )
        {
            return Call( () => ( T )( object )Server.Read( s => s.Events.Where( e => e.Href == href ) ).FirstOrDefault() );
        }

        public Task PublishEventAsync( InstanceInfo instance, string apiKey, MonikerItem moniker, DateTime occurredOn, object payload, params ObjectLinkItem[] links )
        {
            return Call( () => Server.Publish( apiKey, moniker, occurredOn, JObject.FromObject( payload ), links ) );
        }

        public Task AddAlarmAcknowledgementAsync( EventMessageData eventMessage, AlarmAcknowledgementItem acknowledgement )
        {
            return Call( () => Server.Acknowledge( eventMessage.Key, acknowledgement ) );
        }
    }

    /// <summary>
    /// The server: its seed, the events stored since, and the subscribers connected to it.
    /// </summary>
    internal class KeepServer : Stubs.StubServer<KeepServer>
    {
        public SysInfo SysInfo;
        public InstanceInfo Instance;
        public string Username;
        public string Password;
        public List<PersonInfo> People;
        public List<UserInfo> Users;
        public List<CardAssignmentInfo> CardAssignments;
        public List<ImageInfo> Images;
        public List<ControllerInfo> Controllers;
        public List<MercuryReaderInfo> Readers;
        public List<AppInfo> Apps;
        public List<EventMessageData> Events = new List<EventMessageData>();
        internal List<Subscriber> Subscribers = new List<Subscriber>();

        public static KeepServer For( string hostUrl )
        {
            return For( hostUrl, "keep.json", server => { } );
        }

        protected override string Name { get { return "access"; } }

        protected override string Inbox { get { return "keep-inbox"; } }

        protected override bool Listening { get { lock( this ) { return Subscribers.Count > 0; } } }

        public AppInfo App( Func<AppInfo, bool> match )
        {
            return Read( s => s.Apps.Where( match ) ).FirstOrDefault() ?? throw new KeyNotFoundException( "No such app" );
        }

        public EventTypeInfo EventType( string key )
        {
            return Read( s => s.Apps.SelectMany( a => a.EventTypes ).Where( t => t.Key == key ) ).FirstOrDefault() ?? throw new KeyNotFoundException( "No event type " + key );
        }

        public AppInfo AddApp( AppInfo app )
        {
            lock( this )
            {
                app.Key = ObjectId.GenerateNewId().ToString();
                Apps.Add( app );
            }
            Print( "app added " + app.CommonName + " (API key " + app.ApiKey + ") " + app.Key );
            return app;
        }

        public EventTypeInfo AddEventType( AppInfo app, EventTypeInfo eventType )
        {
            AppInfo stored = App( a => a.Key == app.Key );
            lock( this )
            {
                eventType.Key = ObjectId.GenerateNewId().ToString();
                stored.EventTypes.Add( eventType );
            }
            Print( "event type added to " + stored.CommonName + ": " + eventType.CommonName + " " + eventType.Key + ", long \"" + eventType.MessageTemplateLong + "\", short \"" + eventType.MessageTemplateShort + "\"" );
            return eventType;
        }

        public object SetMoniker( EventTypeInfo eventType, MonikerItem moniker )
        {
            EventTypeInfo stored = EventType( eventType.Key );
            stored.Moniker = moniker;
            Print( "moniker set on " + stored.CommonName + ": " + moniker.Namespace + "/" + moniker.Nickname );
            return null;
        }

        /// <summary>
        /// Stores an event of the type that the app, found by its API key, holds under the moniker.
        /// </summary>
        public object Publish( string apiKey, MonikerItem moniker, DateTime occurredOn, JObject payload, ObjectLinkItem[] links )
        {
            EventTypeInfo eventType = App( a => a.ApiKey == apiKey ).EventTypes.Find( t => moniker.Is( t.Moniker ) )
                                      ?? throw new KeyNotFoundException( "No event type " + moniker.Namespace + "/" + moniker.Nickname + " in app " + apiKey );
            return Store( new EventMessageData() { EventTypeKey = eventType.Key, OccurredOn = occurredOn, ObjectLinks = links }, payload );
        }

        /// <summary>
        /// As the server does, an acknowledgement also publishes an "Alarm Acknowledged" event of
        /// the app "Keep API", whose data holds the acknowledged event's key.
        /// </summary>
        public object Acknowledge( string eventKey, AlarmAcknowledgementItem acknowledgement )
        {
            EventMessageData acknowledged = Read( s => s.Events.Where( e => e.Key == eventKey ) ).FirstOrDefault() ?? throw new KeyNotFoundException( "No event " + eventKey );
            lock( this ) { acknowledged.AlarmAcknowledgements.Add( acknowledgement ); }
            EventTypeInfo eventType = App( a => a.CommonName == "Keep API" ).EventTypes.Find( t => t.CommonName == "Alarm Acknowledged" );
            return Store( new EventMessageData() { EventTypeKey = eventType.Key, OccurredOn = DateTime.UtcNow }, new JObject() { [ "EventKey" ] = eventKey } );
        }

        /// <summary>
        /// Gives the event its key, href, data and messages, keeps it and delivers it to every
        /// connected subscriber.
        /// </summary>
        public EventMessageData Store( EventMessageData message, JObject data )
        {
            EventTypeInfo eventType = EventType( message.EventTypeKey );
            message.Key = ObjectId.GenerateNewId().ToString();
            message.Href = "/instances/" + Instance.Key + "/events/" + message.Key;
            message.PublishedOn = DateTime.UtcNow;
            message.EventDataBsonBase64 = Convert.ToBase64String( BsonDocument.Parse( data.ToString() ).ToBson() );
            message.MessageLong = message.MessageLong ?? Fill( eventType.MessageTemplateLong, data );
            message.MessageShort = message.MessageShort ?? Fill( eventType.MessageTemplateShort, data );

            Subscriber[] subscribers;
            lock( this )
            {
                Events.Add( message );
                subscribers = Subscribers.ToArray();
            }
            Print( "event " + message.Key + " stored: " + eventType.CommonName + " at " + message.OccurredOn.ToString( "o" ) + ", long \"" + message.MessageLong + "\", short \"" + message.MessageShort + "\"" );
            foreach( Subscriber subscriber in subscribers )
            {
                Post( () => subscriber.Deliver( message ) );
            }
            return message;
        }

        /// <summary>
        /// Each {Name} of the template is filled from the data's property of that name.
        /// </summary>
        private static string Fill( string template, JObject data )
        {
            return Regex.Replace( template ?? "", @"\{(\w+)\}", m => ( string )data[ m.Groups[ 1 ].Value ] ?? m.Value );
        }

        public void Connect( Subscriber subscriber, bool connect )
        {
            lock( this )
            {
                Subscribers.Remove( subscriber );
                if( connect ) { Subscribers.Add( subscriber ); }
            }
            Print( connect ? "subscriber connected" : "subscriber disconnected" );
            this.Start();
        }

        /// <summary>
        /// A new event {EventTypeKey, ObjectLinks, EventData, OccurredOn, MessageLong}, or
        /// {"Acknowledge": "event key"}. A status in the data of an event that links a reader
        /// becomes that reader's status, as the controller's report does.
        /// </summary>
        public override void Apply( JObject happening )
        {
            if( happening[ "Acknowledge" ] != null )
            {
                Acknowledge( ( string )happening[ "Acknowledge" ], new AlarmAcknowledgementItem() { CreatedOn = DateTime.UtcNow, Comment = "Acknowledged at the access server" } );
                return;
            }

            EventMessageData message = new EventMessageData();
            message.EventTypeKey = ( string )happening[ "EventTypeKey" ];
            message.ObjectLinks = happening[ "ObjectLinks" ]?.ToObject<ObjectLinkItem[]>() ?? new ObjectLinkItem[ 0 ];
            message.OccurredOn = happening[ "OccurredOn" ]?.ToObject<DateTime>().ToUniversalTime() ?? DateTime.UtcNow;
            message.MessageLong = ( string )happening[ "MessageLong" ];
            JObject data = ( JObject )happening[ "EventData" ] ?? new JObject();

            ObjectLinkItem readerLink = message.ObjectLinks.FirstOrDefault( l => l.Relation == "Reader" );
            MercuryReaderInfo reader = Read( s => s.Readers.Where( r => r.Key == readerLink?.LinkedObjectKey ) ).FirstOrDefault();
            if( reader != null && data[ "Status" ] is JObject status )
            {
                reader.Status = status.ToObject<ReaderStatusItem>();
                Print( "reader " + reader.CommonName + " status " + status.ToString( Formatting.None ) );
            }
            Store( message, data );
        }
    }
}

namespace Feenics.Keep.WebApi.EventSubscriberWrapper
{
    using Feenics.Keep.WebApi.Wrapper;

    public class EventDataEventArgs : EventArgs
    {
        public EventMessageData Data;
    }

    public class Subscriber
    {
        private readonly Client _client;

        public Subscriber( Client client )
        {
            _client = client;
        }

        public event Func<object, EventDataEventArgs, Task> ReceiveEventData;

        public Task<bool> ConnectForSignalAsync( string hub, string instanceKey )
        {
            try
            {
                KeepServer server = _client.Server;
                if( instanceKey != server.Instance.Key ) { throw new KeyNotFoundException( "No instance " + instanceKey ); }
                server.Connect( this, true );
                return Task.FromResult( true );
            }
            catch( Exception x )
            {
                return Task.FromException<bool>( x );
            }
        }

        public void DisconnectFromSignal()
        {
            _client.Server.Connect( this, false );
        }

        internal void Deliver( EventMessageData message )
        {
            ReceiveEventData?.Invoke( this, new EventDataEventArgs() { Data = message } )?.Wait();
        }
    }
}
