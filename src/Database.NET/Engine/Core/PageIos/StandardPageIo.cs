/*
 * Passes page bytes straight through the stream helper extensions with no transformation, unlike
 * AesPageIo, which encrypts them.
 */
using Database.NET.Helpers;
using System.IO;

namespace Database.NET.Engine.Core.PageIos
{
    internal class StandardPageIo : IPageIo
    {
        public byte[] Read(Stream stream, int size)
        {
            return stream.Read(size);
        }

        public void Write(Stream stream, byte[] data)
        {
            stream.Write(data);
        }
    }

}
