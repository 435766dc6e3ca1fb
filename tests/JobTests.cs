/*
 * Drives the running service end to end: each test builds a Rig, whose constructor starts a
 * VxEventHandler against the rig's own VideoXpert and access servers. The test then feeds in a
 * happening through AtAccess, AtVideo, the IPC socket or Program.Run, and reads the servers'
 * recorded state through Read. Effects arrive on other threads, so positive checks poll with
 * Rig.Until or with the rig's VideoEvent and AccessEvent helpers, which return the latest matching
 * event. Checks that something happened only once, or not at all, first sleep for a fixed time,
 * because polling cannot wait for an absence. Disposing the rig disposes the handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Dranetia.AccessControlIPC.ACSTypes;
using Feenics.Keep.WebApi.Model;
using Newtonsoft.Json;
using VxSdkNet;
using Xunit;
using Layouts = VxSdkNet.Monitor.Layouts;

// One test for each job of shared/JOBS.md, each class on its own so that they run side by side.
namespace VxEvents.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_registers_the_service_matches_the_situation_types_creates_the_access_event_type_and_serves_the_doors()
        {
            using( Rig rig = new Rig() )
            {
                Device device = rig.Vx.Read( s => s.Devices ).Single();
                // Exactly one integration device is registered, at the loopback address and the
                // rig's IPC port. The handler stores the device id in the same VideoXpertSettings
                // object the rig passed to it, which is why rig.Video.IntegrationId can be
                // compared here.
                Assert.Equal( ( "AccessXpert Event Service", "127.0.0.1", rig.IpcPort, device.Id ), ( device.Name, device.Ip, device.Port, rig.Video.IntegrationId ) );

                List<Situation> situations = rig.Vx.Read( s => s.Situations );
                // The custom situations come from the settings file, and the panic button one must
                // be created with audible notification.
                Assert.Contains( situations, s => s.Type == "custom/panic_button" && s.Name == "Panic Button" && s.ShouldAudiblyNotify );
                Situation forced = situations.Single( s => s.Type == "system/access_door_forced" );
                // The forced-door system situation is set to severity 1 with a popup banner and
                // snooze intervals of 60 and 300 seconds.
                Assert.Equal( ( 1, true ), ( forced.Severity, forced.ShouldPopupBanner ) );
                Assert.Equal( new[] { 60, 300 }, forced.SnoozeIntervals );
                // The alarm situation's source is the device just registered, which ties injected
                // alarms to this integration.
                Assert.Equal( device.Id, situations.Single( s => s.Type == "custom/access_control_alarm" ).SourceDeviceId );

                // On the access side one app is registered with a single event type, and that
                // event type is the one video situations are published under.
                AppInfo app = rig.Keep.Read( s => s.Apps ).Single( a => a.CommonName == "VideoXpert Service" );
                Assert.Equal( ( "VXService", "VideoXpert Event" ), ( app.ApiKey, app.EventTypes.Single().CommonName ) );
                // The doors are the access server's readers, listed in the server's order.
                Assert.Equal( new[] { "reader-front", "reader-back" }, rig.Handler.GetAccessPointList().Select( door => door.Id ) );
                Assert.Equal( "AccessXpert", ( string )rig.Call( "GetSystem" )[ "Result" ][ "ProductName" ] );

                // Ready waits for both subscriptions, so the status text below already includes
                // the event type line made of its key and its name.
                rig.Ready();
                Assert.Contains( app.EventTypes.Single().Key + " VideoXpert Event", Program.Run( rig.Handler, "status" ) );
            }
        }

        [Fact]
        public void A_restart_adopts_the_record_stored_with_port_0_and_then_finds_it_again()
        {
            // start: false lets the test place an earlier device record before any handler runs.
            using( Rig rig = new Rig( start: false ) )
            {
                // Port is not set, so the record carries the default port that the test name calls
                // 0. Its name and address match what the service registers.
                rig.Vx.Devices.Add( new Device() { Id = "device-earlier", Name = "AccessXpert Event Service", Ip = "127.0.0.1", Type = Device.Types.Integration } );
                rig.Start();
                // Start replaces Handler without disposing the old one, so the first handler is
                // disposed here before the restart.
                rig.Handler.Dispose();
                rig.Start();

                Device device = rig.Vx.Read( s => s.Devices ).Single();
                // Both starts adopt the earlier record instead of adding one: the single device
                // keeps its id, gains the IPC port and becomes the integration id.
                Assert.Equal( ( "device-earlier", rig.IpcPort, "device-earlier" ), ( device.Id, device.Port, rig.Video.IntegrationId ) );
                Assert.Equal( "device-earlier", rig.Vx.Read( s => s.Situations ).Single( s => s.Type == "custom/access_control_alarm" ).SourceDeviceId );
                // Neither start adds a second access app.
                Assert.Single( rig.Keep.Read( s => s.Apps ), a => a.CommonName == "VideoXpert Service" );
            }
        }
    }

    public class AccessToVideoTests
    {
        [Fact]
        public void A_mapped_card_read_is_injected_as_its_situation_with_reader_extra_properties_and_data()
        {
            using( Rig rig = new Rig() )
            {
                // An access-granted card read at the front door, which the event configuration
                // maps to the system/access_granted situation.
                rig.Ready().CardRead( "et-access-granted" );
                Event injected = rig.VideoEvent( "system/access_granted" );

                Dictionary<string, string> properties = injected.Properties.ToDictionary( p => p.Key, p => p.Value );
                // The door id, door name and site come from the reader that the read links to.
                Assert.Equal( ( "reader-front", "Front Door", "Headquarters" ), ( properties[ "access_point_id" ], properties[ "access_point_name" ], properties[ "site" ] ) );
                // _data is a JSON string holding the data source ids, the access event type key as
                // alarm_id, the card number from the event data, and the user and controller taken
                // from the Person and Controller links.
                Assert.Equal( "{\"data_source_id\":\"camera-lobby\",\"data_source_id_1\":\"camera-front-door\",\"alarm_id\":\"et-access-granted\","
                              + "\"card_id\":\"10452\",\"user_id\":\"person-alice\",\"user_name\":\"Alice Smith\",\"controller_id\":\"controller-main\"}", properties[ "_data" ] );
                // The injected event keeps the access event's time and is sourced from the
                // integration device.
                Assert.Equal( ( rig.AccessEvent( "et-access-granted" ).OccurredOn, rig.Video.IntegrationId ), ( injected.Time, injected.SourceDeviceId ) );
                // The bookmark is made after the injection, so it is polled for.
                Rig.Until( () => rig.Vx.Read( s => s.Bookmarks ).Any( b => b.Description == "Door event" ) );
            }
        }
    }

    public class DoorStateTests
    {
        [Fact]
        public void A_hardware_status_report_updates_the_door_and_injects_only_the_matching_door_situation()
        {
            using( Rig rig = new Rig() )
            {
                // A hardware status report for the back door that is both unlocked and forced
                // open.
                rig.Ready().AtAccess( new { EventTypeKey = "et-hardware-status", ObjectLinks = Rig.Links( "Controller", "controller-main", "Reader", "reader-back" ),
                                            EventData = new { Status = new { Mode = "Unlocked", DoorForcedOpen = true } } } );

                Assert.Equal( "reader-back", rig.VideoEvent( "system/access_door_forced" ).Properties[ 0 ].Value );
                // The forced flag outranks the Unlocked mode for the door status.
                Assert.Equal( ACSAccessPointStatus.FORCED, rig.Handler.GetAccessPointList().Single( door => door.Id == "reader-back" ).Status );
                // The pause gives any second door situation time to arrive, so the count then
                // shows that only the forced one was injected.
                Thread.Sleep( 500 );
                Assert.Single( rig.Vx.Read( s => s.Events ), e => e.SituationType.StartsWith( "system/access_door" ) );
            }
        }
    }

    public class VideoToAccessTests
    {
        /// <summary>
        /// Returns the key of the one event type on the app whose API key is VXService, the type
        /// under which video situations are published to access.
        /// </summary>
        internal static string VideoXpertEventKey( Rig rig )
        {
            return rig.Keep.Read( s => s.Apps ).Single( a => a.ApiKey == "VXService" ).EventTypes.Single().Key;
        }

        [Fact]
        public void A_subscribed_video_situation_is_published_to_access_with_its_first_three_properties()
        {
            using( Rig rig = new Rig() )
            {
                // Four properties, in order; @operator escapes the C# keyword so that the property
                // is named operator.
                rig.Ready().AtVideo( new { SituationType = "custom/panic_button", Properties = new { zone = "Lobby", @operator = "desk 1", button = "7", extra = "x" } } );
                EventMessageData published = rig.AccessEvent( VideoXpertEventKey( rig ) );

                // The published event keeps the video event's time.
                Assert.Equal( rig.VideoEvent( "custom/panic_button" ).Time, published.OccurredOn );
                // The long message lists the first three properties as key:value pairs separated
                // by spaces, so extra is dropped; the short message keeps only the first property.
                Assert.Equal( "VideoXpert Event custom/panic_button (zone:Lobby operator:desk 1 button:7)", published.MessageLong );
                Assert.Equal( "VideoXpert Event custom/panic_button (zone:Lobby)", published.MessageShort );
                // The second monitor's first cell is switched to the front door camera
                // asynchronously, so it is polled for.
                Rig.Until( () => rig.Vx.Read( s => s.Monitors )[ 1 ].MonitorCells[ 0 ].DataSourceId == "camera-front-door" );
            }
        }

        [Fact]
        public void Acknowledging_the_video_event_acknowledges_the_published_access_event_once()
        {
            using( Rig rig = new Rig() )
            {
                rig.Ready().AtVideo( new { SituationType = "custom/panic_button", Properties = new { zone = "Lobby" } } );
                EventMessageData published = rig.AccessEvent( VideoXpertEventKey( rig ) );
                // The acknowledgement is a happening at the video server that names the injected
                // event by its id.
                rig.AtVideo( new { Acknowledge = rig.VideoEvent( "custom/panic_button" ).Id } );

                // The acknowledgement also returns the first monitor to a single-cell layout.
                Rig.Until( () => rig.Vx.Read( s => s.Monitors )[ 0 ].Layout == Layouts.Layout_1x1 );
                // After a one-second pause the published access event must hold exactly one
                // acknowledgement. The Read lambda ignores the server state and reads the captured
                // event object.
                Thread.Sleep( 1000 );
                Assert.Single( rig.Keep.Read( s => published.AlarmAcknowledgements ) );
            }
        }

        [Fact]
        public void An_access_acknowledgement_acknowledges_the_matching_video_event()
        {
            using( Rig rig = new Rig() )
            {
                // A denied card read is injected as system/access_denied, and its access event is
                // then acknowledged at the access server by its key.
                rig.Ready().CardRead( "et-access-denied" );
                Event injected = rig.VideoEvent( "system/access_denied" );
                rig.AtAccess( new { Acknowledge = rig.AccessEvent( "et-access-denied" ).Key } );

                // The matching video event turns to a manual acknowledgement, and the first
                // monitor is reset to 1x1.
                Rig.Until( () => rig.Vx.Read( s => s.Events ).Single( e => e.Id == injected.Id ).AckState == Event.AckStates.Manual );
                Rig.Until( () => rig.Vx.Read( s => s.Monitors )[ 0 ].Layout == Layouts.Layout_1x1 );
            }
        }
    }

    public class ScriptTests
    {
        [Fact]
        public void Scripts_act_on_monitors_cells_cameras_and_bookmarks_one_at_a_time_in_queue_order()
        {
            using( Rig rig = new Rig() )
            {
                // One denied card read sets off the configured scripts, and the checks start only
                // once both bookmarks exist.
                rig.Ready().CardRead( "et-access-denied" );
                Rig.Until( () => rig.Vx.Read( s => s.Bookmarks ).Count == 2 );

                VxSdkNet.Monitor wall = rig.Vx.Read( s => s.Monitors )[ 0 ];
                // The wall monitor is switched to a 1+5 layout, which has six cells.
                Assert.Equal( ( Layouts.Layout_1_plus_5, 6 ), ( wall.Layout, wall.MonitorCells.Count ) );
                // Cell 0 shows the lobby camera live, while cell 1 shows the front door camera in
                // playback.
                Assert.Equal( ( "camera-lobby", true ), ( wall.MonitorCells[ 0 ].DataSourceId, wall.MonitorCells[ 0 ].Live ) );
                Assert.Equal( ( "camera-front-door", false ), ( wall.MonitorCells[ 1 ].DataSourceId, wall.MonitorCells[ 1 ].Live ) );
                // Cell 1 plays back from a time between 29 and 40 seconds before now; the upper
                // bound leaves room for the script run and the polling.
                Assert.InRange( ( DateTime.UtcNow - wall.MonitorCells[ 1 ].Time ).TotalSeconds, 29, 40 );
                // Cell 3 is left without a camera.
                Assert.Null( wall.MonitorCells[ 3 ].DataSourceId );
                // The third camera's PTZ controller records a preset and then a pattern, in that
                // order.
                Assert.Equal( new[] { "preset Entrance", "pattern Perimeter Tour" }, rig.Vx.Read( s => s.DataSources )[ 2 ].PTZController.Triggered );
                // The bookmark order follows the queue order.
                Assert.Equal( new[] { "Door event", "Shown on the guard desk" }, rig.Vx.Read( s => s.Bookmarks ).Select( b => b.Description ) );
                Assert.Equal( "camera-front-door", rig.Vx.Read( s => s.Monitors )[ 1 ].MonitorCells[ 0 ].DataSourceId );
            }
        }
    }

    public class IpcTests
    {
        [Fact]
        public void The_IPC_server_answers_for_the_system_doors_users_and_test_alarms_and_sets_door_states()
        {
            using( Rig rig = new Rig() )
            {
                // Call returns the server's JSON answer, with results under Result and failures
                // under Error.
                Assert.Equal( "AccessXpert", ( string )rig.Call( "GetSystem" )[ "Result" ][ "ProductName" ] );
                // Doors serialize with their enum names as strings and with each door's associated
                // cameras.
                Assert.Equal( "[{\"Id\":\"reader-front\",\"Name\":\"Front Door\",\"DeviceType\":\"DEVICE_TYPE_DOOR\",\"Status\":\"LOCKED\",\"AssociatedCameras\":[\"camera-front-door\"]},"
                              + "{\"Id\":\"reader-back\",\"Name\":\"Back Door\",\"DeviceType\":\"DEVICE_TYPE_DOOR\",\"Status\":\"UNLOCKED\",\"AssociatedCameras\":[\"camera-yard\"]}]",
                              rig.Call( "GetAccessPointList" )[ "Result" ].ToString( Formatting.None ) );

                // LOCKED and UNLOCKED requests are accepted, while OPENED is refused with false.
                Assert.True( ( bool )rig.Call( "SetAccessPointState", new { Id = "reader-front", Status = "LOCKED" } )[ "Result" ] );
                Assert.True( ( bool )rig.Call( "SetAccessPointState", new { Id = "reader-back", Status = "UNLOCKED" } )[ "Result" ] );
                Assert.False( ( bool )rig.Call( "SetAccessPointState", new { Id = "reader-front", Status = "OPENED" } )[ "Result" ] );
                // Each accepted request becomes an access command event linked to the door: LOCKED
                // becomes the reset command and UNLOCKED the unlock command.
                Assert.Equal( "reader-front", rig.AccessEvent( "et-command-reset" ).ObjectLinks[ 0 ].LinkedObjectKey );
                Assert.Equal( "reader-back", rig.AccessEvent( "et-command-unlock" ).ObjectLinks[ 0 ].LinkedObjectKey );
                // After a pause exactly two events exist, so the refused OPENED request sent none.
                Thread.Sleep( 300 );
                Assert.Equal( 2, rig.Keep.Read( s => s.Events ).Count );

                Assert.Equal( "[{\"Id\":\"person-alice\",\"Name\":\"Alice Smith\"},{\"Id\":\"person-bob\",\"Name\":\"Bob Jones\"}]", rig.Call( "GetUserList" )[ "Result" ].ToString( Formatting.None ) );
                Assert.Equal( "Alice", ( string )rig.Call( "GetUser", "person-alice" )[ "Result" ][ "Name" ] );
                // The user image travels as base64 and decodes to the bytes of the first stored
                // image.
                Assert.Equal( rig.Keep.Images[ 0 ].Image, Convert.FromBase64String( ( string )rig.Call( "GetUserImage", "person-alice" )[ "Result" ] ) );

                // Before the alarm test runs there is no alarm list, and the error text begins
                // with the exception type name.
                Assert.StartsWith( "NotImplementedException", ( string )rig.Call( "GetAlarmList" )[ "Error" ] );
                // AlarmTest puts two test alarms in place, which are then listed with their types
                // and states.
                rig.Handler.AlarmTest();
                Assert.Equal( "[{\"Id\":\"uuid:alarm1\",\"Name\":\"alarm 1\",\"Type\":\"INFORMATION\",\"Controllable\":false,\"State\":\"INACTIVE\"},"
                              + "{\"Id\":\"uuid:alarm2\",\"Name\":\"alarm 2\",\"Type\":\"SECURITY\",\"Controllable\":false,\"State\":\"UNACK_ACTIVE\"}]",
                              rig.Call( "GetAlarmList" )[ "Result" ].ToString( Formatting.None ) );
                Assert.Equal( "alarm 2", ( string )rig.Call( "GetAlarm", "uuid:alarm2" )[ "Result" ][ "Name" ] );
            }
        }

        [Fact]
        public void While_the_access_login_has_failed_the_IACSServer_members_throw_IOException_and_no_IPC_server_runs()
        {
            // The wrong password is set in prepare, before the handler is built, so its access
            // login fails from the start.
            using( Rig rig = new Rig( r => r.Access.Password = "wrong" ) )
            {
                VxEventHandler handler = rig.Handler;
                // Every IACSServer member is tried in turn.
                foreach( System.Action call in new System.Action[] { () => handler.GetSystem(), () => handler.GetAlarmList(), () => handler.GetAlarm( "uuid:alarm1" ),
                                                                     () => handler.AckAlarm( "uuid:alarm1" ), () => handler.SetAlarmState( "uuid:alarm1", ACSAlarmState.ACTIVE ),
                                                                     () => handler.GetUserList(), () => handler.GetUser( "person-alice" ), () => handler.GetUserImage( "person-alice" ),
                                                                     () => handler.GetIconList(), () => handler.GetIcon( "icon" ), () => handler.GetAccessPointList(),
                                                                     () => handler.SetAccessPointState( new ACSAccessPoint() ) } )
                {
                    Assert.Throws<IOException>( call );
                }
                // Nothing listens on the IPC port, so connecting fails with a SocketException.
                Assert.ThrowsAny<SocketException>( () => rig.Call( "GetSystem" ) );
            }
        }
    }

    public class ConsoleTests
    {
        [Fact]
        public void The_console_commands_answer_and_quit_stops_every_part()
        {
            using( Rig rig = new Rig() )
            {
                // Program.Run takes a handler and a console command line and returns the printed
                // text.
                VxEventHandler handler = rig.Ready().Handler;
                rig.CardRead( "et-access-granted" );
                Assert.Contains( "Connected to VideoXpert 127.0.0.1:" + rig.VideoPort, Program.Run( handler, "status" ) );
                // The door output lists the name, id, status and cameras on indented lines.
                Assert.Contains( "Back Door\n   reader-back\n   UNLOCKED\n   Cameras:\n      camera-yard", Program.Run( handler, "doors" ) );
                Assert.Contains( "custom/panic_button", Program.Run( handler, "situations" ) );
                // Camera and monitor lookups match part of a name and print the number and the
                // full name.
                Assert.StartsWith( "Camera 3 : Yard PTZ", Program.Run( handler, "camera Yard" ) );
                Assert.StartsWith( "Monitor 2 : Guard Desk", Program.Run( handler, "monitor Desk" ) );
                Assert.Contains( "VideoXpert Service", Program.Run( handler, "apps" ) );
                // The events filter matches the service name regardless of case.
                Assert.Contains( "Access Granted\t[et-access-granted]", Program.Run( handler, "events mercury" ) );
                // poll takes a service name and an event type name separated by a pipe; one event
                // matches after the card read above.
                Assert.StartsWith( "Polled Events found 1", Program.Run( handler, "poll Mercury Driver Service | Access Granted" ) );
                // User search ignores case: AL and al find the same user, whose entry shows the
                // last login and the card number.
                Assert.Contains( "alice\r\n    Last Login: ", Program.Run( handler, "users AL" ) );
                Assert.Contains( "Cards: 10452", Program.Run( handler, "users al" ) );
                // After debug 2, the status output starts with the debug level line.
                Program.Run( handler, "debug 2" );
                Assert.StartsWith( "   Debug level set to 2", Program.Run( handler, "status" ) );

                // doortest toggles: the first door goes to OPENED and then to CLOSED, until the
                // second call stops the test.
                Assert.Equal( "Door test started", Program.Run( handler, "doortest" ) );
                Rig.Until( () => handler.GetAccessPointList()[ 0 ].Status == ACSAccessPointStatus.OPENED );
                Rig.Until( () => handler.GetAccessPointList()[ 0 ].Status == ACSAccessPointStatus.CLOSED );
                Assert.Equal( "Door test stopped", Program.Run( handler, "doortest" ) );

                // alarmtest toggles as well, and the active-alarm situation for the second test
                // alarm can take up to 40 seconds to be injected.
                Assert.Equal( "AlarmTest ON", Program.Run( handler, "alarmtest" ) );
                Assert.Equal( "uuid:alarm2", rig.VideoEvent( "system/alarm_active", 40 ).Properties[ 0 ].Value );
                Assert.Equal( "AlarmTest OFF", Program.Run( handler, "alarmtest" ) );

                // Disposing the handler ends the access subscription, the video session and the
                // IPC server.
                handler.Dispose();
                Assert.Empty( rig.Keep.Read( s => s.Subscribers ) );
                Assert.Empty( rig.Vx.Read( s => s.Sessions ) );
                Assert.ThrowsAny<SocketException>( () => rig.Call( "GetSystem" ) );
            }
        }
    }

    public class UpkeepTests
    {
        [Fact]
        public void An_empty_camera_cache_forces_a_reconnect_that_refreshes_caches_and_subscriptions_and_the_doors_are_resynced()
        {
            List<DataSource> cameras = null;
            // prepare saves the cameras and empties the video server's list before the handler
            // starts, so the handler's camera cache starts empty.
            using( Rig rig = new Rig( r => { cameras = r.Vx.DataSources.ToList(); r.Vx.DataSources.Clear(); } ) )
            {
                // The first video session is kept to check that a new one replaces it.
                VXSystem first = rig.Ready().Vx.Read( s => s.Sessions ).Single();
                // With the handler running, the cameras return and a monitor and a situation type
                // are added; the reconnect must pick up all three.
                lock( rig.Vx )
                {
                    rig.Vx.DataSources.AddRange( cameras );
                    rig.Vx.Monitors.Add( new VxSdkNet.Monitor() { Number = 3, Name = "Lobby Screen", Id = "monitor-lobby" } );
                    rig.Vx.Situations.Add( new Situation() { Type = "custom/added_later" } );
                }
                // On the access side the back door is removed, the front door unlocked and a side
                // door added, and the door resync must reflect all of this.
                lock( rig.Keep )
                {
                    rig.Keep.Readers.RemoveAll( r => r.Key == "reader-back" );
                    rig.Keep.Readers[ 0 ].Status = new ReaderStatusItem() { Mode = "Unlocked" };
                    rig.Keep.Readers.Add( new MercuryReaderInfo() { Key = "reader-side", CommonName = "Side Door", Status = new ReaderStatusItem() { Mode = "Card Only" },
                                                                    ObjectLinks = new[] { "Rex", "Contact", "Strike" }.Select( r => new ObjectLinkItem() { Relation = r } ).ToArray() } );
                }

                // The reconnect can take a while, so the camera lookup is polled for up to 150
                // seconds.
                Rig.Until( () => rig.Handler.GetDataSourceInfo( "Lobby" ).StartsWith( "Camera 1 : Lobby" ), 150 );
                // Subscriptions owned by a session other than the first show that the reconnect
                // subscribed again.
                Rig.Until( () => rig.Vx.Read( s => s.Subscriptions ).Any( s => s.Owner != first ) );
                Assert.NotSame( first, rig.Vx.Read( s => s.Sessions ).Single() );
                Assert.StartsWith( "Monitor 3 : Lobby Screen", rig.Handler.GetMonitorInfo( "Lobby" ) );
                Assert.Contains( "custom/added_later", rig.Handler.GetSituationTypes() );
                // The side door's Card Only mode maps to LOCKED, and the removed door is gone from
                // the list.
                Assert.Equal( new[] { ( "reader-front", ACSAccessPointStatus.UNLOCKED ), ( "reader-side", ACSAccessPointStatus.LOCKED ) },
                              rig.Handler.GetAccessPointList().Select( door => ( door.Id, door.Status ) ) );
            }
        }
    }

    public class LicenceTests
    {
        [Fact]
        public void The_video_side_connects_only_within_the_grace_period_and_is_dropped_when_it_expires()
        {
            // A running rig, alongside one whose grace period ended a second before its handler
            // started.
            using( Rig rig = new Rig() )
            using( Rig expired = new Rig( r => r.Vx.GraceEnds = DateTime.UtcNow.AddSeconds( -1 ) ) )
            {
                Assert.Contains( "Connected to VideoXpert", Program.Run( rig.Ready().Handler, "status" ) );
                // The expired rig opens no session, registers no device and reports itself not
                // connected.
                Assert.Empty( expired.Vx.Read( s => s.Sessions ) );
                Assert.Empty( expired.Vx.Read( s => s.Devices ) );
                Assert.Contains( "NOT connected to VideoXpert", Program.Run( expired.Handler, "status" ) );

                // Ending the grace period on the running rig makes the handler drop its session
                // and report that it is not connected.
                rig.Vx.GraceEnds = DateTime.UtcNow;
                Rig.Until( () => rig.Vx.Read( s => s.Sessions ).Count == 0 );
                Rig.Until( () => Program.Run( rig.Handler, "status" ).Contains( "NOT connected to VideoXpert" ) );
                Assert.Empty( rig.Vx.Read( s => s.Sessions ) );
            }
        }
    }
}
