/*
 * Checks the rules that the service's jobs depend on: how a reader's status and a status event map
 * to a door status, how a video event is matched against a configured situation, and how people
 * and events are read in pages. The rule checks call the handler directly on an instance built
 * with no settings, and reach the private SituationMatch through reflection. The door-situation
 * and paging checks use a Rig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dranetia.AccessControlIPC.ACSTypes;
using Feenics.Keep.WebApi.Model;
using MongoDB.Bson;
using VxSdkNet;
using XMLUtilities;
using Xunit;

// The rules that the jobs rest on.
namespace VxEvents.Tests
{
    public class DoorStatusTests
    {
        /// <summary>
        /// Without settings the handler starts nothing; its rules still answer.
        /// </summary>
        private static readonly VxEventHandler Bare = new VxEventHandler( null, null, null, null, null, null, null );

        [Fact]
        public void A_readers_status_gives_the_door_status_faults_forced_and_held_over_the_mode_and_UNLOCK_before_LOCKED()
        {
            // Wraps each status in a reader so that the reader-based rule can be applied.
            Func<ReaderStatusItem, ACSAccessPointStatus> door = status => Bare.GetDoorStatus( new MercuryReaderInfo() { CommonName = "door", Status = status } );

            // Unlocked mode gives UNLOCKED and a known locking mode gives LOCKED, while a mode
            // outside the known ones gives UNDEF.
            Assert.Equal( ACSAccessPointStatus.UNLOCKED, door( new ReaderStatusItem() { Mode = "Unlocked" } ) );
            Assert.Equal( ACSAccessPointStatus.LOCKED, door( new ReaderStatusItem() { Mode = "Card and Pin" } ) );
            Assert.Equal( ACSAccessPointStatus.UNDEF, door( new ReaderStatusItem() { Mode = "Facility code" } ) );
            // A contact fault outranks the Locked mode. Forced and held together give PROPPED, and
            // a held door with a REX fault gives FAULTED.
            Assert.Equal( ACSAccessPointStatus.FAULTED, door( new ReaderStatusItem() { Mode = "Locked", DoorContactFaulted = true } ) );
            Assert.Equal( ACSAccessPointStatus.PROPPED, door( new ReaderStatusItem() { Mode = "Locked", DoorForcedOpen = true, DoorHeldOpen = true } ) );
            Assert.Equal( ACSAccessPointStatus.FAULTED, door( new ReaderStatusItem() { Mode = "Locked", DoorHeldOpen = true, RexFaulted = true } ) );
        }

        [Fact]
        public void An_events_status_gives_the_door_status_from_the_first_true_flag_in_field_order()
        {
            // The event data travels as BSON encoded in base64, so each JSON text is converted
            // that way before the rule reads it.
            Func<string, ACSAccessPointStatus> door = data => Bare.GetDoorStatusFromEvent( new EventMessageData() { EventDataBsonBase64 = Convert.ToBase64String( BsonDocument.Parse( data ).ToBson() ) } );

            Assert.Equal( ACSAccessPointStatus.UNLOCKED, door( "{ Status: { Mode: 'Unlocked' } }" ) );
            // A flag that is false is skipped, which leaves the mode to decide.
            Assert.Equal( ACSAccessPointStatus.LOCKED, door( "{ Status: { Mode: 'PIN only', DoorForcedOpen: false } }" ) );
            // When several flags are true, the one that comes first in the data wins:
            // DoorForcedOpen before IsTampered gives FORCED, and RexFaulted before DoorHeldOpen
            // gives FAULTED.
            Assert.Equal( ACSAccessPointStatus.FORCED, door( "{ Status: { DoorForcedOpen: true, IsTampered: true, Mode: 'Unlocked' } }" ) );
            Assert.Equal( ACSAccessPointStatus.FAULTED, door( "{ Status: { Mode: 'Unlocked', RexFaulted: true, DoorHeldOpen: true } }" ) );
            Assert.Equal( ACSAccessPointStatus.PROPPED, door( "{ Status: { Mode: 'Locked', DoorHeldOpen: true } }" ) );
            // Without a Status document the result is UNDEF, even though a mode is present.
            Assert.Equal( ACSAccessPointStatus.UNDEF, door( "{ Mode: 'Unlocked' }" ) );
        }

        [Fact]
        public void Each_door_status_reported_is_injected_as_its_door_situation_type()
        {
            using( Rig rig = new Rig() )
            {
                rig.Ready();
                // Five reports for the front door: Card Only, Unlocked, held open, tampered and an
                // empty status.
                foreach( object status in new object[] { new { Mode = "Card Only" }, new { Mode = "Unlocked" }, new { Mode = "Locked", DoorHeldOpen = true },
                                                         new { Mode = "Locked", IsTampered = true }, new { } } )
                {
                    rig.AtAccess( new { EventTypeKey = "et-hardware-status", ObjectLinks = Rig.Links( "Controller", "controller-main", "Reader", "reader-front" ), EventData = new { Status = status } } );
                }

                // All five are injected in order, mapping to locked, unlocked, propped, faulted
                // and unknown.
                Rig.Until( () => rig.Vx.Read( s => s.Events ).Count == 5 );
                Assert.Equal( new[] { "system/access_door_locked", "system/access_door_unlocked", "system/access_door_propped", "system/access_door_faulted", "system/access_door_unknown" },
                              rig.Vx.Read( s => s.Events ).Select( e => e.SituationType ) );
            }
        }
    }

    public class SituationMatchTests
    {
        [Fact]
        public void A_video_event_matches_a_map_entry_by_property_substring_and_by_the_name_of_its_acknowledgement_state()
        {
            // SituationMatch is not public, so it is called by reflection. Its third argument is
            // written back into the args array, which is how the second flag is read.
            MethodInfo situationMatch = typeof( VxEventHandler ).GetMethod( "SituationMatch", BindingFlags.NonPublic | BindingFlags.Instance );
            VxEventHandler handler = new VxEventHandler( null, null, null, null, null, null, null );
            Func<VxSituation, Event.AckStates, ( bool, bool )> match = ( situation, state ) =>
            {
                // Every test event carries one property, zone = Door 12.
                object[] args = { situation, new Event() { AckState = state, Properties = { new KeyValuePair<string, string>( "zone", "Door 12" ) } }, false };
                return ( ( bool )situationMatch.Invoke( handler, args ), ( bool )args[ 2 ] );
            };
            Func<string, VxSituationProperty[]> zone = value => new[] { new VxSituationProperty() { Key = "zone", Value = value } };

            // Property values match by substring: Door 12 contains Door 1 but not Door 3.
            Assert.Equal( ( true, false ), match( new VxSituation() { properties = zone( "Door 1" ) }, Event.AckStates.Unacknowledged ) );
            Assert.Equal( ( false, false ), match( new VxSituation() { properties = zone( "Door 3" ) }, Event.AckStates.Unacknowledged ) );
            // Every property of the entry must match, so one failing value rejects the entry even
            // though another value matches.
            Assert.Equal( ( false, false ), match( new VxSituation() { properties = zone( "Door 3" ).Concat( zone( "Door 1" ) ).ToArray() }, Event.AckStates.Unacknowledged ) );
            // The acknowledgement state matches by name regardless of case, and that match sets
            // the second flag, which a property match leaves false.
            Assert.Equal( ( true, true ), match( new VxSituation() { AckState = "manual" }, Event.AckStates.Manual ) );
            // A different state name does not match.
            Assert.Equal( ( false, false ), match( new VxSituation() { AckState = "Auto" }, Event.AckStates.Manual ) );
        }
    }

    public class PagingTests
    {
        [Fact]
        public void People_and_events_are_read_page_by_page_to_a_short_or_empty_page()
        {
            using( Rig rig = new Rig( start: false ) )
            {
                // 2000 people fill two pages, so an empty third page ends the reading; 1500 events end on a short page.
                rig.Keep.People.AddRange( Enumerable.Range( 0, 1998 ).Select( i => new PersonInfo() { Key = "person-" + i } ) );
                // The 1998 people added join the two people the server already lists, making the
                // 2000 of the comment above; the 1500 events make one page of 1000 followed by a
                // short page of 500.
                rig.Keep.Events.AddRange( Enumerable.Range( 0, 1500 ).Select( i => new EventMessageData() { Key = "event-" + i, EventTypeKey = "et-access-denied" } ) );
                // The wrapper is used directly, with no handler running, and must log in before it
                // reads.
                FeenicsWrapper wrapper = new FeenicsWrapper( rig.HostUrl, "Acme" );
                Assert.True( wrapper.Login( "vxservice", "vx-secret" ) );

                // Counting distinct keys shows that the reading returns every person and every
                // event across the page boundaries.
                Assert.Equal( 2000, wrapper.GetPeople().Select( p => p.Key ).Distinct().Count() );
                Assert.Equal( 1500, wrapper.GetEvents( "Mercury Driver Service", "Access Denied" ).Select( e => e.Key ).Distinct().Count() );
            }
        }
    }
}
