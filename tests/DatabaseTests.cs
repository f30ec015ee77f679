/*
 * Drives the library through the stress program's worker classes and through two workspaces on one
 * context, and checks the id generator. Open creates the root's list and commits it, and Ids reads
 * the list through a fresh workspace, so each check sees only committed state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IOGConcurrentCollectionTest;
using Valretra.IOG;
using Valretra.IOG.Ordering;
using Valretra.IOG.Services.Facade;
using Valretra.IOG.Storage;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stress program's workers, the isolation rules they rest on, and the id generator.
    /// </summary>
    public class DatabaseTests
    {
        [Fact]
        public void WorkersFillTheListThatAReopenedContextReadsBack()
        {
            var stream = new MemoryStream();
            var ctx = Open(stream);
            var workers = new IOGTestThread[] { new IOGTestThread1(ctx, 0, 2), new IOGTestThread1(ctx, 1, 2), new IOGTestThread2(ctx), new IOGTestThread4(ctx) };
            var threads = workers.Select(worker => new Thread(worker.Execute)).ToList();
            threads.ForEach(thread => thread.Start());
            Thread.Sleep(500);
            foreach (var worker in workers) worker.Abort();
            threads.ForEach(thread => thread.Join());

            var ids = Ids(ctx);
            Assert.True(ids.Distinct().Count() == ids.Count && ids.Count > 20);
            // Reopening a Context over the same stream replays the stored record chain, which must
            // give the same list as the live snapshot.
            Assert.Equal(ids, Ids(new Context(typeof(IDataModel), null, new IndexedFileStorage(stream, 256, true))));

            // Main as started, with Enter already pressed: it must stop its workers and return.
            Console.SetIn(new StringReader(Environment.NewLine));
            typeof(IOGTestThread).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        }

        [Fact]
        public void WorkspacesSeeCommitsOnUpdateAndKeepEachOthersChanges()
        {
            var ctx = Open(new MemoryStream());
            var first = ctx.OpenWorkspace<IDataModel>(IsolationLevel.Default);
            var second = ctx.OpenWorkspace<IDataModel>(IsolationLevel.Default);
            Add(first, 1);
            first.Commit();
            // second still holds the snapshot taken when it was opened, before entity 1 was
            // committed.
            Assert.Equal(0, second.Data.Entities1.Count);
            second.Update();
            Add(second, 2);
            // first's list still ends with entity 1, so the order 1, 2, 3 rests on the key for 3
            // sorting after the key for 2.
            Add(first, 3);
            second.Commit();
            // Each commit applies only its own triples to the latest state, so entity 3 joins the
            // list that second already extended.
            first.Commit();
            Assert.Equal(new[] { 1, 2, 3 }, Ids(ctx));

            foreach (var workspace in new[] { first, second })
            {
                workspace.Update();
                // After Update both see 1, 2, 3 and remove entity 2, each writing null to the same
                // key, so the second commit repeats the first one's removal.
                Assert.True(workspace.Data.Entities1.Remove(workspace.Data.Entities1.ElementAt(1)));
            }
            first.Commit();
            second.Commit();
            Assert.Equal(new[] { 1, 3 }, Ids(ctx));
        }

        [Fact]
        public void SequentialIdsStayAboveMaxIdAndDiffer()
        {
            Assert.NotEqual(SequentialIdGenerator.NewSequentialId(0), SequentialIdGenerator.NewSequentialId(0));
            long maxId = DateTime.Now.Ticks + TimeSpan.TicksPerDay;
            // A seed a day past the current ticks must come back incremented by one.
            Assert.Equal(maxId + 1, SequentialIdGenerator.NewSequentialId(maxId));
        }

        // Makes the root's list as Program.Main does.
        static Context Open(Stream stream)
        {
            var ctx = new Context(typeof(IDataModel), null, new IndexedFileStorage(stream, 256, true));
            using (var workspace = ctx.OpenWorkspace<IDataModel>(IsolationLevel.Default))
            {
                // The list's node gets a fresh id, and the root's Entities1 entry holds that id.
                workspace.Data.Entities1 = workspace.New<IOrderedCollection<IEntity1>>();
                workspace.Commit();
            }
            return ctx;
        }

        static void Add(Workspace<IDataModel> workspace, int id)
        {
            var entity = workspace.New<IEntity1>();
            entity.Id = id;
            workspace.Data.Entities1.Add(entity);
        }

        static List<int> Ids(Context ctx)
        {
            using (var workspace = ctx.OpenWorkspace<IDataModel>(IsolationLevel.Default))
                return workspace.Data.Entities1.Select(entity => entity.Id).ToList();
        }
    }
}
