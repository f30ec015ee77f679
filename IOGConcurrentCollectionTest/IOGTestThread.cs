/*
 * Worker loops that stress one shared Context from several threads at once. Each worker opens its
 * own workspace on that Context and repeats a single step, sleeping briefly between passes, until
 * Abort sets done. Writers call Update, change Entities1 and Commit; one worker prints the newest
 * Ids, and another calls Cleanup on the context in a loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valretra.IOG.Storage;
using System.Threading;
using Valretra.IOG;
using Valretra.IOG.Ordering;
using Valretra.IOG.Collections;
using Valretra.IOG.Types;

namespace IOGConcurrentCollectionTest
{
    public abstract class IOGTestThread
    {
        protected Context ctx;
        public abstract void Execute();

        /// <summary>
        /// Checked at the top of every worker loop; once set, the loop ends after its current pass
        /// and the using block disposes the workspace.
        /// </summary>
        protected bool done = false;

        public IOGTestThread( Context ctx ) {this.ctx = ctx;}
        
        public void Abort() { done = true; }
    }

    public class IOGTestThread1 : IOGTestThread
    {
        private int startCount=0;
        private int incrCount=1;

        public IOGTestThread1( Context ctx, int startCount, int incrCount ) : base( ctx )
        {
            this.startCount = startCount;
            this.incrCount = incrCount;
        }

        public override void Execute()
        {
            // Each pass adds incrCount before use, so with startCount 1 and incrCount 4 the Ids
            // are 5, 9, 13; giving threads distinct starts below incrCount keeps their Ids from
            // colliding.
            int newId = startCount;

            using ( var workspace = ctx.OpenWorkspace<IDataModel>( IsolationLevel.Default ) ) {
                while ( !done ) {
                    newId += incrCount;

                    // Update runs before each change and Commit after it, the same order the
                    // removing workers use while these adders run alongside them.
                    workspace.Update();

                    var newEntity = workspace.New<IEntity1>();
                    newEntity.Id = newId;

                    workspace.Data.Entities1.Add( newEntity );

                    workspace.Commit();

                    Thread.Sleep( 5 );
                }
            }
        }
    }

    public class IOGTestThread2 : IOGTestThread
    {
        public IOGTestThread2( Context ctx ) : base( ctx ) { }

        public override void Execute()
        {
            using ( var workspace = ctx.OpenWorkspace<IDataModel>( IsolationLevel.Default ) ) {
                while ( !done ) {
                    ctx.Cleanup();

                    Thread.Sleep( 100 );
                }
            }
        }
    }

    public class IOGTestThread3 : IOGTestThread
    {
        public IOGTestThread3( Context ctx ) : base( ctx ) { }

        public override void Execute()
        {
            using ( var workspace = ctx.OpenWorkspace<IDataModel>( IsolationLevel.Default ) ) {
                while ( !done ) {
                    workspace.Update();

                    int count = workspace.Data.Entities1.Count;
                    // Shows at most the ten highest indices: a count of 25 gives indices 15 to 24,
                    // a count of 7 gives 0 to 6.
                    int start = count>10 ? count-10 : 0;

                    Console.WriteLine( "---" );
                    for ( int i=start;i<count;i++ )
                        Console.WriteLine( workspace.Data.Entities1.ElementAt( i ).Id );
                    Console.WriteLine( "---" );
                    Console.WriteLine();

                    Console.Out.Flush();

                    Thread.Sleep( 20 );
                }
            }
        }
    }

    
    public class IOGTestThread4 : IOGTestThread
    {
        public IOGTestThread4( Context ctx ) : base( ctx ) { }

        public override void Execute()
        {
            var rnd = new Random();

            using ( var workspace = ctx.OpenWorkspace<IDataModel>( IsolationLevel.Default ) ) {
                while ( !done ) {
                    workspace.Update();

                    // Skips an empty collection, where Next would return 0 and ElementAt(0) would
                    // have no element; Commit runs only when something was removed.
                    if ( workspace.Data.Entities1.Count > 0 ) {
                        // Next(Count) yields 0 to Count-1, always a valid index here.
                        int removeIndex = rnd.Next( workspace.Data.Entities1.Count );
                        workspace.Data.Entities1.Remove( workspace.Data.Entities1.ElementAt( removeIndex ) );
                        workspace.Commit();
                    }

                    Thread.Sleep( 10 );
                }
            }
        }
    }

}
