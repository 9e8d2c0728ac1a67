/*
 * Extends IDatabase with internal access to page size, blob, underlying stream and default text
 * encoding.
 */
using System.IO;

using Database.NET.Engine.Structures;

namespace Database.NET
{
    internal interface IIDatabase : IDatabase
    {
        int PageSize { get; }
        Blob Blob { get; }
        Stream Stream { get; }
        TextEncodingType DefaultTextEncodingType { get; }
    }
}
