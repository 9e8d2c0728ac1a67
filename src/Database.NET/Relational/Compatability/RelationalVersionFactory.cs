/*
 * Chooses which relational database implementation opens a stream by peeking at a leading int used
 * as a format version. An empty stream always gets the current format. Version 2 maps to the
 * current type. Version 1 maps to the Version1 type only in the overload without a password. Any
 * other value throws.
 */
using System;
using System.IO;

namespace Database.NET.Relational.Compatability
{
    internal static class RelationalVersionFactory
    {
        public static IRelationalDatabase CreateRelationalDatabase(Stream stream, string password, TextEncodingType defaultTextEncoding)
        {
            if (stream.Length == 0)
            {
                return new RelationalDatabase(stream, password, defaultTextEncoding);
            }

            // Rewinding before and after the peek lets the chosen constructor read the header from
            // the start.
            stream.Position = 0;
            int version = stream.ReadInt();
            stream.Position = 0;

            // A version 1 stream reaches the throw in this overload.
            if (version == 2)
            {
                return new RelationalDatabase(stream, password, defaultTextEncoding);
            }

            throw new Exception("Unknown version");
        }

        public static IRelationalDatabase CreateRelationalDatabase(Stream stream, TextEncodingType defaultTextEncoding)
        {
            if (stream.Length == 0)
            {
                return new RelationalDatabase(stream, defaultTextEncoding);
            }

            stream.Position = 0;
            int version = stream.ReadInt();
            stream.Position = 0;

            // Here version 1 is accepted and opened with the Version1 implementation.
            switch (version)
            {
                case 1:
                    return new Version1.RelationalDatabase(stream, defaultTextEncoding);
                case 2:
                    return new RelationalDatabase(stream, defaultTextEncoding);
                default:
                    throw new Exception("Unknown version");
            }
        }
    }
}
