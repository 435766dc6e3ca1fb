/*
 * Reads the settings file named by the first argument, or VxEventsSettings.xml beside the program,
 * and turns each of its seven sections into a settings object. All seven go to one VxEventHandler.
 * Console lines are then read until quit or the end of input. Run splits off each line's first
 * word as the command and hands the rest to the handler. An exception from any command is printed
 * as its message and the loop goes on. Leaving the using block disposes the handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using XMLUtilities;

namespace VxEvents
{
    /// <summary>
    /// Starts the service from a settings file, by default the one shipped beside the program, and
    /// answers typed commands until quit or the end of input.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Run returns this for any word it does not know, including "help" and an empty line.
        /// "quit" never reaches Run, because Main's loop ends on it.
        /// </summary>
        private const string Help = "Commands:\n"
            + "   status                      connections, subscriptions and polled access events\n"
            + "   doors                       the doors with their status and cameras\n"
            + "   alarmtest                   turns the alarm test on or off\n"
            + "   doortest                    turns the door test on or off\n"
            + "   debug <level>               sets the debug level\n"
            + "   camera [part of a name]     camera information\n"
            + "   monitor [part of a name]    monitor information\n"
            + "   situations                  the video server's situation types\n"
            + "   events [app] | apps [app]   the access apps with their event types, or with their notes\n"
            + "   poll <app> | <event type>   the access events of one app and type\n"
            + "   users [part of a name]      the access users with their cards\n"
            + "   quit";

        static void Main( string[] args )
        {
            string settingsFile = args.Length > 0 ? args[ 0 ] : Path.Combine( AppContext.BaseDirectory, "VxEventsSettings.xml" );
            // There is no catch around this, so a missing or malformed file ends the program
            // before any handler exists.
            XElement settings = XElement.Load( settingsFile );

            // The listener is added before the handler is built, so trace written while the
            // handler starts also reaches the console, mixed with command answers.
            Trace.Listeners.Add( new ConsoleTraceListener() );

            using( VxEventHandler handler = new VxEventHandler( Section<VideoXpertSettings>( settings ), Section<AccessXpertSettings>( settings ),
                                                                Section<AccessControlServerSettings>( settings ), Section<CustomSituations>( settings ),
                                                                Section<EventConfiguration>( settings ), Section<CameraAssociations>( settings ),
                                                                Section<Scripts>( settings ) ) )
            {
                Console.WriteLine( "VxEvents started from " + settingsFile + "; type help for the commands." );
                string line;
                // quit is matched after trimming and lowercasing, so " QUIT " also ends the loop.
                // ReadLine gives null when input is redirected and runs out.
                while( ( line = Console.ReadLine() ) != null && line.Trim().ToLower() != "quit" )
                {
                    try
                    {
                        Console.WriteLine( Run( handler, line.Trim() ) );
                    }
                    catch( Exception x )
                    {
                        // Only the message is shown, with no stack trace. For example, "debug x"
                        // prints int.Parse's format error and then waits for the next line.
                        Console.WriteLine( x.Message );
                    }
                }
            }
        }

        /// <summary>
        /// The settings file holds one element for each section, named after its class. A missing
        /// section gives null.
        /// </summary>
        internal static T Section<T>( XElement settings )
        {
            // The match is on the bare class name, such as <VideoXpertSettings>, and is
            // case-sensitive. When several elements share that name, Element takes the first.
            XElement section = settings.Element( typeof( T ).Name );
            // XmlSerializer expects a root element named after the class by default, which is
            // exactly the element found above. A missing section reaches the handler as null.
            return section == null ? default( T ) : ( T )new XmlSerializer( typeof( T ) ).Deserialize( section.CreateReader() );
        }

        internal static string Run( VxEventHandler handler, string line )
        {
            string command = line.Split( ' ' )[ 0 ].ToLower();
            // Substring can use the length of the lowercased word because the line was trimmed by
            // the caller. For example, "camera  front" gives command "camera" and rest "front".
            string rest = line.Substring( command.Length ).Trim();
            switch( command )
            {
                case "status":
                    return handler.GetStatus();
                case "doors":
                    return handler.GetDoorStatus();
                case "alarmtest":
                    return handler.AlarmTest();
                case "doortest":
                    return handler.DoorTest();
                case "debug":
                    // A missing or non-numeric level throws here, before SetDebug is called. The
                    // reply echoes the level as typed.
                    handler.SetDebug( int.Parse( rest ) );
                    return "Debug level " + rest;
                case "camera":
                    return handler.GetDataSourceInfo( rest );
                case "monitor":
                    return handler.GetMonitorInfo( rest );
                case "situations":
                    // A null list from the handler is shown as an empty answer rather than
                    // throwing.
                    return string.Join( "\n", handler.GetSituationTypes() ?? new string[ 0 ] );
                case "events":
                case "apps":
                    // Both words share one call. The flag is true only for "apps".
                    return handler.GetAccessXpertEventInformation( rest, command == "apps" );
                case "poll":
                    // For example, "poll Door App | Forced Open" gives "Door App" and "Forced
                    // Open". Any parts after a second | are ignored. A line with no | has no
                    // second name, so the indexing below throws and Main prints that exception's
                    // message.
                    string[] names = rest.Split( '|' );
                    return handler.PollAccessXpertEvents( names[ 0 ].Trim(), names[ 1 ].Trim() );
                case "users":
                    return handler.ListUsers( rest );
                default:
                    return Help;
            }
        }
    }
}
