/*
 * Hands out pages read from a stream or newly allocated in it. The generic overloads build a typed
 * Page subclass and run the optional initialize callback on it, and ReleasePage gives a page back
 * within a transaction.
 */
using Database.NET.Engine.Core.Transactions;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Database.NET.Engine.Core
{
    internal interface IPageManager
    {
        Page AllocatePage(Stream stream, IITransaction transaction, bool newPage = false);
        Page GetPage(Stream stream, long position);
        T AllocatePage<T>(Stream stream, IITransaction transaction, Action<T> initialize, bool newPage = false) where T : Page, new();
        T GetPage<T>(Stream stream, long position, Action<T> initialize = null) where T : Page, new();
        void ReleasePage(Stream stream, IITransaction transaction, IIPage page);
    }
}
