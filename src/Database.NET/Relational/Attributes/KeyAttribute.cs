/*
 * Property attribute, at most one per property and inherited, holding an order and a sort
 * direction that are readable only within the assembly.
 */
using System;

namespace Database.NET.Relational.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class KeyAttribute : Attribute
    {
        /// <summary>
        /// Order defaults to -1 and the sort to ascending.
        /// </summary>
        public KeyAttribute(int order = -1, Sorting keySort = Sorting.Ascending)
        {
            Order = order;
            KeySort = keySort;
        }

        internal int Order { get; private set; }
        internal Sorting KeySort { get; private set; }
    }
}
