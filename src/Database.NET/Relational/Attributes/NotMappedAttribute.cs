/*
 * Marker property attribute with no data, inherited, one per property.
 */
using System;

namespace Database.NET.Relational.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class NotMappedAttribute : Attribute
    {
    }
}
