/*
 * A schema migration step: MigrationOrder ranks it and Run applies schema changes within a
 * MigrationTransaction.
 */
namespace Database.NET.Relational
{
    public interface IMigration
    {
        int MigrationOrder { get; }
        void Run(SchemaAlter schemaAlter, MigrationTransaction transaction);
    }
}
