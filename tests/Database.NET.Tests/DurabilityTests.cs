/*
 * Tests crash recovery and page reuse. StoppingStream holds an in-memory database and, once armed,
 * throws on the first page write that follows a flush of log data. A commit therefore stops after
 * its log is flushed but before its pages land. Those bytes are copied with ToArray and opened in
 * a fresh context, which must replay the log. Add is the shared helper that inserts a range of
 * Entry rows in one commit, and the file-based test checks that deleted rows' pages are reused,
 * including for new tables' column details.
 */
using System;
using System.IO;
using System.Linq;
using Database.NET.Relational;
using Database.NET.Relational.Attributes;
using Xunit;

namespace Database.NET.Tests.Durability
{
    public class Entry
    {
        [Key]
        public int Id { get; set; }
        public string Text { get; set; }
        public byte[] Data { get; set; }
    }

    public class EntryContext : DbContext
    {
        public EntryContext(string path) : base(path) { }
        public EntryContext(Stream stream) : base(stream) { }

        public DbSet<Entry> Entries { get; set; }
    }

    /// <summary>A table of 41 columns; its subclasses are tables of the same columns.</summary>
    public class Wide
    {
        [Key]
        public int Id { get; set; }
        public int C0 { get; set; } public int C1 { get; set; } public int C2 { get; set; } public int C3 { get; set; } public int C4 { get; set; }
        public int C5 { get; set; } public int C6 { get; set; } public int C7 { get; set; } public int C8 { get; set; } public int C9 { get; set; }
        public int C10 { get; set; } public int C11 { get; set; } public int C12 { get; set; } public int C13 { get; set; } public int C14 { get; set; }
        public int C15 { get; set; } public int C16 { get; set; } public int C17 { get; set; } public int C18 { get; set; } public int C19 { get; set; }
        public int C20 { get; set; } public int C21 { get; set; } public int C22 { get; set; } public int C23 { get; set; } public int C24 { get; set; }
        public int C25 { get; set; } public int C26 { get; set; } public int C27 { get; set; } public int C28 { get; set; } public int C29 { get; set; }
        public int C30 { get; set; } public int C31 { get; set; } public int C32 { get; set; } public int C33 { get; set; } public int C34 { get; set; }
        public int C35 { get; set; } public int C36 { get; set; } public int C37 { get; set; } public int C38 { get; set; } public int C39 { get; set; }
    }

    /// <summary>
    /// Empty subclasses give each DbSet in WideContext its own entity type, and so its own table,
    /// all with the same 41 columns.
    /// </summary>
    public class Wide1 : Wide { }
    public class Wide2 : Wide { }
    public class Wide3 : Wide { }
    public class Wide4 : Wide { }

    /// <summary>Five tables of 41 columns, more column details than one page holds.</summary>
    public abstract class WideContext : DbContext
    {
        protected WideContext(string path) : base(path) { }

        public DbSet<Wide> Wide { get; set; }
        public DbSet<Wide1> Wide1 { get; set; }
        public DbSet<Wide2> Wide2 { get; set; }
        public DbSet<Wide3> Wide3 { get; set; }
        public DbSet<Wide4> Wide4 { get; set; }
    }

    public class WideEntryContext : WideContext
    {
        public WideEntryContext(string path) : base(path) { }

        /// <summary>
        /// Maps the same Entry table that EntryContext created in the file, next to the five new
        /// wide tables.
        /// </summary>
        public DbSet<Entry> Entries { get; set; }
    }

    /// <summary>A stream that stops the process (throws) at the first page write after the transaction log's flush
    /// (one that follows no page write) once armed.</summary>
    public class StoppingStream : MemoryStream
    {
        /// <summary>
        /// While false, writes pass through and Flush clears _flushed; this is how the constructor
        /// preloads data and how a test goes back to normal saving after a stop.
        /// </summary>
        public bool Armed { get; set; }
        /// <summary>
        /// Set by Flush, and cleared by the next Flush. True means the latest flush came while
        /// armed and after a write that was not 8192 bytes.
        /// </summary>
        private bool _flushed;
        /// <summary>
        /// Byte count of the last write that got through. An 8192-byte write counts as a page
        /// write, any other size as log data.
        /// </summary>
        private int _lastCount;

        public StoppingStream(byte[] data = null)
        {
            if (data != null)
                Write(data, 0, data.Length);
        }

        public override void Flush()
        {
            // Example: while armed, a 300-byte log write followed by Flush sets _flushed. A Flush
            // right after an 8192-byte page write clears it, so only a flush that ends log data
            // sets the trap.
            _flushed = Armed && _lastCount != 8192;
            base.Flush();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The check runs before base.Write and before _lastCount changes, so the stopped page
            // never reaches the buffer and the stream keeps only what was written before it.
            if (Armed && _flushed && count == 8192)
                throw new IOException("stopped");
            _lastCount = count;
            base.Write(buffer, offset, count);
        }
    }

    public class DurabilityTests
    {
        /// <summary>
        /// Inserts rows with Id from..to inclusive, each with Text "entry {id}" and the same Data
        /// array, and commits them in one SaveChanges. With from == to it is a single-row commit.
        /// </summary>
        private static void Add(EntryContext context, int from, int to, byte[] data = null)
        {
            for (var i = from; i <= to; i++)
            {
                var entry = context.Entries.CreateProxy();
                entry.Id = i;
                entry.Text = "entry " + i;
                entry.Data = data;
                context.Entries.Add(entry);
            }
            context.SaveChanges();
        }

        [Fact]
        public void CommittedLogIsReplayedAtOpenWhenThePagesWereNotWritten()
        {
            byte[] stopped;
            var stream = new StoppingStream();
            using (var context = new EntryContext(stream))
            {
                Add(context, 1, 5);
                // Arming only now lets rows 1 to 5 commit fully, so only the next commit is cut
                // off after its log flush.
                stream.Armed = true;
                Assert.Throws<IOException>(() => Add(context, 6, 6));
                // The snapshot is taken inside the using, before the context is disposed, so it
                // shows the stopped state.
                stopped = stream.ToArray();
            }

            using (var context = new EntryContext(new StoppingStream(stopped)))
            {
                // Row 6 being present shows the committed log was replayed at open. The Add and
                // lookup that follow check that the replayed file accepts more commits and keeps
                // row 6's text.
                Assert.Equal(Enumerable.Range(1, 6), context.Entries.Select(e => e.Id).OrderBy(i => i));
                Add(context, 7, 7);
                Assert.Equal("entry 6", context.Entries.First(e => e.Id == 6).Text);
                Assert.Equal(7, context.Entries.Count());
            }
        }

        [Fact]
        public void CommittedLogOfALargeValueIsReplayedAtOpen()
        {
            // ~2000 pages: the second log wraps to the first log page, and the log has a page's change starting in each of a log page's last bytes
            var data = new byte[17000000];
            // Seed 1 gives the same bytes on every run, so a failure reproduces.
            new Random(1).NextBytes(data);
            byte[] stopped;
            var stream = new StoppingStream();
            using (var context = new EntryContext(stream))
            {
                Add(context, 1, 1, data);
                stream.Armed = true;
                Assert.Throws<IOException>(() => Add(context, 2, 2, data));
                stopped = stream.ToArray();
            }

            using (var context = new EntryContext(new StoppingStream(stopped)))
            {
                // A count of 2 and a byte-for-byte match of entry 2's 17,000,000 bytes check that
                // the whole large value was rebuilt from the log.
                Assert.Equal(2, context.Entries.Count());
                Assert.Equal(data, context.Entries.First(e => e.Id == 2).Data);
            }
        }

        [Fact]
        public void ChangesOfAStoppedCommitAreSavedByTheNextSaveChanges()
        {
            var stream = new StoppingStream();
            // One context is kept across the stopped commit and the retry, so the retry must still
            // hold the five pending text changes.
            using var context = new EntryContext(stream);
            Add(context, 1, 5);
            foreach (var entry in context.Entries)
                entry.Text = "changed " + entry.Id;
            stream.Armed = true;
            Assert.Throws<IOException>(() => context.SaveChanges());
            // Disarming lets the retry's writes pass, and the reopened copy must then show all
            // five rows changed.
            stream.Armed = false;
            context.SaveChanges();

            using (var reopened = new EntryContext(new StoppingStream(stream.ToArray())))
                Assert.Equal(5, reopened.Entries.Count(e => e.Text == "changed " + e.Id));
        }

        [Fact]
        public void FreedPagesAreReusedAfterReopen()
        {
            using var file = new TempFile();
            const int count = 100;
            // 100 rows of 100,000 bytes each set the baseline file length for the reuse rounds.
            var data = new byte[100000];
            new Random(1).NextBytes(data);
            using (var context = new EntryContext(file.Path))
                Add(context, 1, count, data);
            var length = new FileInfo(file.Path).Length;
            for (var round = 0; round < 2; round++)
            {
                using (var context = new EntryContext(file.Path))
                {
                    context.Entries.RemoveRange(context.Entries.ToList());
                    context.SaveChanges();
                }
                using (var context = new EntryContext(file.Path))
                    Add(context, 1, count, data);
                // Each round deletes every row in one session and re-adds them in another, so the
                // re-added data can only stay within the bound by landing in pages freed in an
                // earlier session.
                Assert.InRange(new FileInfo(file.Path).Length, length, length + 8192); // + the free-list page
            }

            using (var context = new EntryContext(file.Path))
            {
                var entries = context.Entries.ToList();
                Assert.Equal(count, entries.Count);
                Assert.All(entries, e => Assert.Equal(data, e.Data));
                Assert.All(entries, e => Assert.Equal("entry " + e.Id, e.Text));
                // Deleting every row again leaves freed pages for the wide tables' column details.
                context.Entries.RemoveRange(entries);
                context.SaveChanges();
            }

            // the new tables' column details need a second page, which a freed page serves
            using (var context = new WideEntryContext(file.Path))
            {
                // Writing C39, the last column, and reading it back after reopen checks that
                // column details stored past the first page are kept and read.
                var wide = context.Wide4.CreateProxy();
                wide.Id = 1;
                wide.C39 = 39;
                context.Wide4.Add(wide);
                context.SaveChanges();
            }
            using (var context = new WideEntryContext(file.Path))
                Assert.Equal(39, context.Wide4.Single().C39);
        }
    }
}
