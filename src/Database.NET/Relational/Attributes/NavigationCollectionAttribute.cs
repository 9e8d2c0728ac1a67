/*
 * Property attribute, at most one per property and inherited, that keeps one property name as a
 * string, readable only within the assembly.
 */
using System;

namespace Database.NET.Relational.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class NavigationCollectionAttribute : Attribute
    {
        public NavigationCollectionAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        internal string PropertyName { get; private set; }
    }
}
