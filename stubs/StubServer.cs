// Stand-in support, not part of any real library: what the access-server and video-server
// stand-ins share. Each keeps its state in memory, seeded from a file of the data folder
// (STUBS_DATA, by default stubs/data under the current folder), and takes the happenings that a
// person drops as *.json files into its inbox folder there.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    internal abstract class StubServer<TServer> where TServer : StubServer<TServer>
    {
        private static readonly Dictionary<string, TServer> Servers = new Dictionary<string, TServer>();
        private readonly BlockingCollection<System.Action> _work = new BlockingCollection<System.Action>();
        private Thread _thread;

        public static string DataFolder
        {
            get { return Environment.GetEnvironmentVariable( "STUBS_DATA" ) ?? Path.Combine( "stubs", "data" ); }
        }

        /// <summary>
        /// One server for each target, shared by every client made for it, seeded from the file.
        /// </summary>
        protected static TServer For( string target, string seedFile, Action<TServer> prepare )
        {
            lock( Servers )
            {
                if( !Servers.ContainsKey( target ) )
                {
                    TServer server = JsonConvert.DeserializeObject<TServer>( File.ReadAllText( Path.Combine( DataFolder, seedFile ) ) );
                    prepare( server );
                    Servers[ target ] = server;
                }
                return Servers[ target ];
            }
        }

        /// <summary>
        /// A copy made under the lock, so that callers may walk it while the state changes.
        /// </summary>
        public List<T> Read<T>( Func<TServer, IEnumerable<T>> query )
        {
            lock( this ) { return query( ( TServer )this ).ToList(); }
        }

        /// <summary>
        /// The name that starts each printed line.
        /// </summary>
        protected abstract string Name { get; }

        protected abstract string Inbox { get; }

        /// <summary>
        /// The inbox is read only while a subscriber is connected.
        /// </summary>
        protected abstract bool Listening { get; }

        /// <summary>
        /// Applies one happening, as read from an inbox file or handed in by a test.
        /// </summary>
        public abstract void Apply( JObject happening );

        public void Print( string line )
        {
            Console.WriteLine( "[" + Name + "] " + line );
        }

        /// <summary>
        /// Runs the work on the stand-in's own thread, in the order posted.
        /// </summary>
        protected void Post( System.Action work )
        {
            this.Start();
            _work.Add( work );
        }

        /// <summary>
        /// Starts the stand-in's thread, which also ticks every 250 ms while it has no work.
        /// </summary>
        protected void Start()
        {
            lock( _work )
            {
                if( _thread == null )
                {
                    _thread = new Thread( this.Run ) { IsBackground = true };
                    _thread.Start();
                }
            }
        }

        protected virtual void Tick()
        {
            if( !Listening ) { return; }

            string inbox = Path.Combine( DataFolder, Inbox );
            Directory.CreateDirectory( inbox );
            foreach( string file in Directory.GetFiles( inbox, "*.json" ).OrderBy( f => f ) )
            {
                try
                {
                    // The move makes sure that only one server takes the file.
                    string taken = file + ".taken";
                    File.Move( file, taken );
                    string text = File.ReadAllText( taken );
                    File.Delete( taken );
                    Print( "inbox " + Path.GetFileName( file ) );
                    this.Apply( JObject.Parse( text ) );
                }
                catch( Exception x )
                {
                    Print( "inbox " + Path.GetFileName( file ) + " not applied: " + x.Message );
                }
            }
        }

        private void Run()
        {
            while( true )
            {
                System.Action work;
                if( _work.TryTake( out work, 250 ) )
                {
                    try { work(); }
                    catch( Exception x ) { Print( "delivery failed: " + x.Message ); }
                }
                else
                {
                    this.Tick();
                }
            }
        }
    }
}
