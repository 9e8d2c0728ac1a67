/*
 * Defines a disposable commit-or-rollback transaction contract and a byte-backed text encoding
 * enum.
 */
using System;

namespace Database.NET
{
    internal interface ITransaction : IDisposable
    {
        void Commit();
        void RoleBack();
    }

    public enum TextEncodingType : byte
    {
        Default,
        /// <summary>
        /// Unknown and NotUsed alias Default, so all three equal zero.
        /// </summary>
        Unknown = Default,
        NotUsed = Default,
        ASCII,
        Unicode,
        UTF32,
        UTF7,
        UTF8
    }
}
