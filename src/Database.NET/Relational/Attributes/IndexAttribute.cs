/*
 * Property attribute that records an index name, the property's position in that index, sort
 * direction and uniqueness; one property may carry several, and subclasses inherit them.
 */
using System;

namespace Database.NET.Relational.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public class IndexAttribute : Attribute
    {
        /// <summary>
        /// Sorting defaults to ascending and unique to false; all values are stored as given,
        /// unchecked.
        /// </summary>
        public IndexAttribute(string name, int order, Sorting sorting = Sorting.Ascending, bool unique = false)
        {
            Name = name;
            Order = order;
            Sorting = sorting;
            Unique = unique;
        }

        public string Name { get; private set; }
        public int Order { get; private set; }
        public bool Unique { get; private set; }
        public Sorting Sorting { get; private set; }
    }
}
