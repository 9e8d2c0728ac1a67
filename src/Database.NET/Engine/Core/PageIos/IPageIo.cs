/*
 * Moves raw page bytes between a stream and memory at the stream's current position.
 */
using System.IO;
using Database.NET.Helpers;

namespace Database.NET.Engine.Core.PageIos
{
    internal interface IPageIo
    {
        void Write(Stream stream, byte[] data);
        byte[] Read(Stream stream, int size);
    }
}
