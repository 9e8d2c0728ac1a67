/*
 * Writes two Secret rows, one with a long Body, into a password-protected UTF-8 database, then
 * scans the raw file bytes for plaintext. It also checks that a wrong password fails and that the
 * right one reads both rows back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Database.NET.Relational;
using Database.NET.Relational.Attributes;
using Xunit;

namespace Database.NET.Tests.Encryption
{
    public class Secret
    {
        [Key]
        public int Id { get; set; }
        [Size(40)]
        public string Code { get; set; }
        public string Body { get; set; }
    }

    public class SecretContext : DbContext
    {
        public SecretContext(string path, string password) : base(path, password, TextEncodingType.UTF8) { }

        public DbSet<Secret> Secrets { get; set; }
    }

    public class EncryptionTests
    {
        [Fact]
        public void PasswordProtectsTheFileAndOnlyTheSamePasswordReadsIt()
        {
            // "classified paragraph " is 21 characters long, so row 1's Body has 10,500
            // characters.
            var body = string.Concat(Enumerable.Repeat("classified paragraph ", 500));
            using var file = new TempFile();
            using (var context = new SecretContext(file.Path, "pa55word"))
            {
                foreach (var id in new[] { 1, 2 })
                {
                    var secret = context.Secrets.CreateProxy();
                    secret.Id = id;
                    secret.Code = "launch-code-" + id;
                    secret.Body = id == 1 ? body : "short note";
                    context.Secrets.Add(secret);
                }
                context.SaveChanges();
            }

            var bytes = File.ReadAllBytes(file.Path);
            // Table and column names are in the list too, so the schema must be unreadable in the
            // file as well as the values.
            foreach (var plain in new[] { "launch-code", "classified", "short note", "Secrets", "Code", "Body" })
                Assert.DoesNotContain(plain, Encoding.ASCII.GetString(bytes));

            // Any exception type passes, because the check is only that the wrong password cannot
            // list the rows.
            Assert.ThrowsAny<Exception>(() => new SecretContext(file.Path, "wrong").Secrets.ToList());

            using (var context = new SecretContext(file.Path, "pa55word"))
            {
                Assert.Equal(body, context.Secrets.First(s => s.Id == 1).Body);
                // Looking the row up by Code rather than by Id checks that a query on the Size(40)
                // column works after decryption.
                Assert.Equal("short note", context.Secrets.First(s => s.Code == "launch-code-2").Body);
            }
        }
    }
}
