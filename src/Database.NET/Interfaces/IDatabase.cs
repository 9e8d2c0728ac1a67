/*
 * IField exposes a field's name and CLR type; IDatabase declares no members.
 */
using System;

namespace Database.NET
{
    public interface IField
    {
        string Name { get; }

        Type FieldType { get; }
    }

    public interface IDatabase
    {
    }

}
