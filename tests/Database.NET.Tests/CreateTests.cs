/*
 * Checks that a row survives closing its context: a second context opened on the same file path
 * must find exactly that row with its values unchanged.
 */
using System.Linq;
using Database.NET.Relational;
using Database.NET.Relational.Attributes;
using Xunit;

namespace Database.NET.Tests
{
    public class Note
    {
        [Key]
        public int Id { get; set; }
        public string Text { get; set; }
    }

    public class NoteContext : DbContext
    {
        public NoteContext(string path) : base(path) { }

        public DbSet<Note> Notes { get; set; }
    }

    public class CreateTests
    {
        [Fact]
        public void InsertedRowIsReadBackAfterReopen()
        {
            using var file = new TempFile();
            using (var context = new NoteContext(file.Path))
            {
                // The row is built with CreateProxy, as every test here does, and is written by
                // Add then SaveChanges before the context is disposed.
                var note = context.Notes.CreateProxy();
                note.Id = 7;
                note.Text = "hello";
                context.Notes.Add(note);
                context.SaveChanges();
            }

            using (var context = new NoteContext(file.Path))
            {
                // Single also asserts that exactly one row was stored.
                var note = context.Notes.Single();
                Assert.Equal(7, note.Id);
                Assert.Equal("hello", note.Text);
            }
        }
    }
}
