/*
 * Tracking state on proxy objects: a field snapshot, a stored hash, and new and deleted flags.
 * IDbContext has no members.
 */
namespace Database.NET.Relational
{
    public interface IIProxy
    {
        object[] TrackingFields { get; }
        int DbHash { get; set; }
        bool IsNew { get; set; }
        bool IsDeleted { get; set; }
    }

    public interface IDbContext
    {
    }
}
