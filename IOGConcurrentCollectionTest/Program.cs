/*
 * Runs a concurrency stress test on one file-backed Context: it starts from an empty data file,
 * creates the shared collection, then runs four adding threads, one cleanup thread, one printing
 * thread and two removing threads until Enter is pressed, and finally stops and waits for all of
 * them.
 */
using System;
using System.Linq;
using System.IO;
using Valretra.IOG.Storage;
using Valretra.IOG;
using System.Threading;
using Valretra.IOG.Ordering;
using Valretra.IOG.Collections;
using Valretra.IOG.Types;

namespace IOGConcurrentCollectionTest
{
    class Program
    {
        static void Main(string[] args)
        {
            // Deleting any old file makes every run start with empty storage.
            if ( File.Exists( "data.dat" ) )
                File.Delete( "data.dat" );

            var storageStream = new FileStream( "data.dat", FileMode.OpenOrCreate );
            IKeyValueStorage<Guid, object> storage = new IndexedFileStorage( storageStream, 256, true );

            var ctx = new Context( typeof( IDataModel ), null, storage );
            using ( var workspace = ctx.OpenWorkspace<IDataModel>( IsolationLevel.Default ) ) {
                // The collection is created and committed before any worker starts, because every
                // worker reads or changes Entities1 through its own workspace.
                workspace.Data.Entities1 = workspace.New<IOrderedCollection<IEntity1>>();
                workspace.Commit();
            }

            int numThreads1 = 4;
            var testThreads1 = new IOGTestThread[numThreads1];
            var threads1 = new Thread[numThreads1];

            int numThreads4 = 2;
            var testThreads4 = new IOGTestThread[numThreads4];
            var threads4 = new Thread[numThreads4];

            // Thread i gets start i and step 4, so the four adders produce Ids 4, 8, … / 5, 9, … /
            // 6, 10, … / 7, 11, … with no overlap.
            for ( int i=0;i<numThreads1;i++ )
                testThreads1[i] = new IOGTestThread1( ctx, i, numThreads1 );
            var testThread2 = new IOGTestThread2( ctx );
            var testThread3 = new IOGTestThread3( ctx );
            for ( int i=0;i<numThreads4;i++ )
                testThreads4[i] = new IOGTestThread4( ctx );

            for( int i=0;i<numThreads1;i++ )
                threads1[i] = new Thread( testThreads1[i].Execute );

            var thread2 = new Thread( testThread2.Execute );
            var thread3 = new Thread( testThread3.Execute );

            for ( int i=0;i<numThreads4;i++ )
                threads4[i] = new Thread( testThreads4[i].Execute );

            for( int i=0;i<numThreads1;i++ )
                threads1[i].Start();

            thread2.Start();
            thread3.Start();

            for ( int i=0;i<numThreads4;i++ )
                threads4[i].Start();

            // Blocks the main thread until Enter is pressed, while the workers run.
            Console.ReadLine();

            // All flags are set before any Join so every worker winds down at once rather than one
            // after another.
            for ( int i = 0; i < numThreads1; i++ )
                testThreads1[i].Abort();

            testThread2.Abort();
            testThread3.Abort();

            for ( int i = 0; i < numThreads4; i++ )
                testThreads4[i].Abort();

            for ( int i=0;i<numThreads1;i++ )
                threads1[i].Join();

            thread2.Join();
            thread3.Join();

            for ( int i=0;i<numThreads4;i++ )
                threads4[i].Join();
        }
    }
}
