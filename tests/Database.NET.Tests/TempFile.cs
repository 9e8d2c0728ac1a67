using System;
using System.IO;
using Xunit;

// The library keeps process-wide state (open connections, proxy types), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Database.NET.Tests
{
    /// <summary>A path in the temp folder for one test's database file, deleted at dispose.</summary>
    public sealed class TempFile : IDisposable
    {
        /// <summary>
        /// A new GUID gives each test its own file.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".db");

        public void Dispose()
        {
            // File.Delete does not throw when the file was never created.
            File.Delete(Path);
        }
    }
}
