/*
 * Property attribute, one per property and inherited, holding a single integer size, stored
 * unchecked and readable only within the assembly.
 */
using System;

namespace Database.NET.Relational.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class SizeAttribute : Attribute
    {
        public SizeAttribute(int size)
        {
            Size = size;
        }

        internal int Size { get; private set; }
    }
}
