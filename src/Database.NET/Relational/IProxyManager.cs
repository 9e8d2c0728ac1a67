/*
 * Reads and writes navigation properties for a parent object. CallerMemberName fills typeName with
 * the calling member's name when it is omitted, so a property accessor can call these without
 * passing its own name.
 */
using System.Runtime.CompilerServices;

namespace Database.NET.Relational
{
    public interface IProxyManager
    {
        object GetNavigationObject(object parent, [CallerMemberName] string typeName = null);
        void SetNavigationObject(object parent, object value, [CallerMemberName] string typeName = null);
        NavigationCollection<T> GetNavigationCollection<T>(object parent, [CallerMemberName] string typeName = null) where T : class, new();
    }

}
