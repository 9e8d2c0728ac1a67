/*
 * Property attribute, repeatable and inherited, pairing a foreign-key name with a primary-key
 * name; both strings are stored unchecked and readable only within the assembly.
 */
using System;

namespace Database.NET.Relational.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public class RelationshipAttribute : Attribute
    {
        public RelationshipAttribute(string foreignKey, string primaryKey)
        {
            ForeignKey = foreignKey;
            PrimaryKey = primaryKey;
        }

        internal string ForeignKey { get; private set; }
        internal string PrimaryKey { get; private set; }
    }
}
