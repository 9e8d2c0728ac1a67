/*
 * Describes a fixed-size page held in memory: its byte Data, stream Position and Size, the IPageIo
 * that moves it to and from a stream, and WriteLogData overloads that change bytes at an offset
 * within Data.
 */
using System.IO;
using Database.NET.Engine.Core.PageIos;
using Database.NET.Helpers;

namespace Database.NET.Engine.Core
{
    internal interface IIPage
    {
        long Position { get; set; }
        void Commit(Stream stream);
        void Retrieve(Stream stream);
        PageChange PageChanges { get; }
        byte[] Data { get; }
        void Setup(int size, IPageIo pageIo);
        int Size { get; }
        IPageIo PageIo { get; }
        void WriteLogData(long position, byte[] data);
        void WriteLogData(long position, byte[] data, int length);
        void WriteLogData(long position, byte[] data, int dataOffset, int length);
    }
}
