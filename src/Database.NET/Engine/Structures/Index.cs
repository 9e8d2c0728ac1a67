/*
 * Keeps a page-based B+ tree that maps keys to fixed-size values, with the root page position and
 * the entry count held in an IndexDetails record. Each public call on Index takes a write or read
 * lock, fetches the cached root Node and passes a KeyPointer down. Node forwards every call to one
 * of two shared strategy objects: NonLeafNodeState picks a child page by its separator keys, and
 * LeafNodeState reads and writes entries and walks neighbouring leaves through the previous/next
 * page positions in the leaf header. Changes flow back up through INodeParent: a full node splits
 * and calls RecordSplit, a new first key calls UpdatedKey, and an emptied node calls RemoveNode.
 * Index itself is the root's parent, so it can grow a new root or rebuild an empty one. Initialize
 * or Create must run before any other call, and RoleBack drops the cached root so it is reloaded
 * from the stored details.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Database.NET.Engine.Structures
{
    ///<summary>What <see cref="Index{TKey, TValue}.Add"/> returns: 0 when added, -1 for a duplicate key.</summary>
    internal static class AddResult
    {
        /// <summary>
        /// Index.Add passes AddValue's result through unchanged, and only a result of zero or above
        /// counts as added and raises the stored Count.
        /// </summary>
        public const int Ok = 0;
    }

    /// <summary>
    /// Implements INodeParent because the root node's Parent is the index itself, so root splits,
    /// first-key changes and removal of the root's last entry arrive here. That is how the tree
    /// gains a new root or falls back to a single empty leaf.
    /// </summary>
    class Index<TKey, TValue> : LockableResource, Index<TKey, TValue>.INodeParent, IIndex 
        where TKey : IIndexKey<TKey>, new()
        where TValue : IFixedStorageObject, new()
    {
        //Heres how the pages are divided into a standard node:
        //0-1  //Index Type
        //1-5  //Entry Count
        //[NON Leaf Node]
        //5-... //[Entry Collection]: Search Key: N size, Page Position 8 bytes
        //[Leaf Node] - Index Node
        // ... The entries from each pages are collected and put into a collection.

        public const int NODE_PAGE_HEADER_SIZE = 5;
        /// <summary>
        /// Offset of the node type flag. AllocateNewNode writes it and Node.Initialize reads it
        /// back.
        /// </summary>
        public const int NODE_TYPE_POSITION = 0;
        /// <summary>
        /// The entry count is a four-byte int occupying offsets 1 to 5, so NODE_PAGE_HEADER_SIZE is
        /// 1 + 4 = 5. Leaf nodes extend this header with two sibling page positions.
        /// </summary>
        public const int NODE_ENTRY_COUNT_POSITION = 1;

        /// <summary>
        /// Supplies, loads and frees every node page. It is set only by Initialize, so no node can
        /// be reached before Initialize or Create has run.
        /// </summary>
        IPageManager _pageManager;
        /// <summary>
        /// Root page position that GetNode uses when no root is cached. It is copied from the index
        /// details by Initialize, AllocateInitialNode and RoleBack.
        /// </summary>
        long _rootPagePosition;
        /// <summary>
        /// Persisted record of the root page position and the entry count. Each change to either is
        /// followed by Store, so the new value is written within the transaction.
        /// </summary>
        IndexDetails _indexDetails;

        /// <summary>
        /// Only its PageSize is read, as the limit that decides whether a node has room for another
        /// entry or must split.
        /// </summary>
        readonly IIDatabase _database;
        /// <summary>
        /// Optional callback applied to every newly created TKey and TValue object before its
        /// StorageSize is read or its bytes are retrieved. When it is null, the step is skipped.
        /// </summary>
        readonly Action<IFixedStorageObject> _initStorageObject;

        /// <summary>
        /// One instance is shared by every leaf Node of this index. Nodes keep their own keys and
        /// offsets and pass themselves in, so this object holds no per-node data apart from the
        /// measured value size.
        /// </summary>
        LeafNodeState _leafNodeState;
        /// <summary>
        /// One instance is shared by every non-leaf Node. It routes calls to child pages and stores
        /// 8-byte child page positions as values.
        /// </summary>
        NonLeafNodeState _nonLeafNodeState;

        /// <summary>
        /// Cached root, loaded lazily by GetNode. RecordSplit and AllocateInitialNode replace it,
        /// and RoleBack clears it.
        /// </summary>
        Node _rootNode;

        /// <summary>
        /// The leaf state is built here, and its constructor measures one TValue's StorageSize, so
        /// initStorageObject must already be able to prepare values. No page is touched until
        /// Initialize.
        /// </summary>
        public Index(IIDatabase database, Action<IFixedStorageObject> initStorageObject = null)
        {
            _database = database;
            _initStorageObject = initStorageObject;

            _leafNodeState = new LeafNodeState(this);
            _nonLeafNodeState = new NonLeafNodeState(this);
        }

        /// <summary>
        /// Reads the persisted count instead of walking the tree. GetEntries, GetTop and GetBottom
        /// size their result arrays from it, so it must equal the number of entries held in the
        /// leaves.
        /// </summary>
        public int Count
        {
            get
            {
                return _indexDetails.Count;
            }
        }

        /// <summary>
        /// Attaches an existing index by recording the page manager and the details. No page is
        /// read here; GetNode loads the root from InitialPagePosition on first use.
        /// </summary>
        public void Initialize(Stream stream, IPageManager pageManager, IndexDetails indexDetails)
        {
            _pageManager = pageManager;

            _indexDetails = indexDetails;
            _rootPagePosition = _indexDetails.InitialPagePosition;
        }

        /// <summary>
        /// Builds a new, empty index. Initialize must come first, because AllocateInitialNode needs
        /// the page manager. Then an empty leaf root is allocated and its position is saved in the
        /// details.
        /// </summary>
        public void Create(Stream stream, IPageManager pageManager, IITransaction transaction, IndexDetails indexDetails)
        {
            Initialize(stream, pageManager, indexDetails);

            AllocateInitialNode(stream, transaction);
        }

        ///<summary>Release all pace used by index.</summary>
        public void Release(Stream stream, IITransaction transaction)
        {
            // The lock is taken before the root is touched, as in every mutating method here.
            WriteLock(transaction);

            // Release recurses: a non-leaf node releases each child before its own page, and a
            // leaf releases only its page, so every page under the root is freed.
            GetNode(stream).Release(stream, transaction);
        }

        /// <summary>
        /// Makes a fresh, empty leaf the root and persists its position. Create uses it, and so
        /// does RemoveNode when a non-leaf root loses its last entry.
        /// </summary>
        void AllocateInitialNode(Stream stream, IITransaction transaction)
        {
            // With a null initializer the page stays as AllocateNewNode lays it out: the type
            // byte, a zero count and zero sibling links.
            _rootNode = AllocateNewNode(stream, transaction, NodeType.Leaf, null);

            _indexDetails.InitialPagePosition = _rootNode.Position;
            _rootPagePosition = _rootNode.Position;

            // Storing the details records the new root position within the transaction; otherwise
            // a reopened index would still point at the old root page.
            _indexDetails.Store(stream, transaction);
        }

        /// <summary>
        /// Allocates a node page and writes its header inside the page manager's initializer, so
        /// the returned Node already has its type, count and keys parsed.
        /// </summary>
        Node AllocateNewNode(Stream stream, IITransaction transaction, NodeType nodeType, Action<Node> initialize = null)
        {
            return _pageManager.AllocatePage<Node>(stream, transaction, n =>
            {
                // The type byte is written first, because Node.Initialize below reads it to choose
                // the leaf or non-leaf state.
                n.Write(NODE_TYPE_POSITION, (byte)nodeType, transaction);
                // Zeroes 20 bytes from offset 1: the 4-byte count plus a leaf's 8-byte previous
                // and 8-byte next positions (1 + 20 = 21, the leaf header size). A zero count
                // means no entries, and zero links mean no neighbours. On a non-leaf node the same
                // bytes are the start of the entry area and are overwritten as entries are added.
                n.Write(NODE_ENTRY_COUNT_POSITION, new byte[20], transaction);

                // Runs before Initialize, so a split can first write its count and copied entries
                // and have LoadKeysFromPage pick them up.
                initialize?.Invoke(n);

                // The index is passed both as owner and as initial parent. Callers that place the
                // node under a non-leaf node assign Parent afterwards.
                n.Initialize(this, this);
            }, false);
        }

        ///<summary>Gets the root node of the Index.</summary>
        Node GetNode(Stream stream)
        {
            // Only the first call after Initialize, Create or RoleBack loads the root page. Later
            // calls reuse the cached Node and its parsed keys.
            if (_rootNode == null)
            {
                _rootNode = _pageManager.GetPage<Node>(stream, _rootPagePosition, n =>
                {
                    // The index is the root's parent, so the root's splits and removal come back
                    // to the INodeParent members of this class.
                    n.Initialize(this, this);
                });
            }

            return _rootNode;
        }

        /// <summary>
        /// Restores the root position from the stored details and drops the cached root. The next
        /// call then reloads the root through the page manager instead of reusing keys parsed
        /// before the rollback.
        /// </summary>
        public override void RoleBack(Stream stream)
        {
            _indexDetails.Retrieve(stream);
            _rootPagePosition = _indexDetails.InitialPagePosition;
            _rootNode = null;
        }

        public int Add(Stream stream, IITransaction transaction, TKey key, TValue value)
        {
            WriteLock(transaction);
            
            // Position starts at -1 and plays no part in comparisons, which look only at Key. The
            // leaf assigns the entry's real value offset when it stores the entry.
            var result = GetNode(stream).Add(stream, transaction, new KeyPointer() { Key = key, Position = -1 }, value);
            // A duplicate key makes AddValue return -1, which leaves Count and the details
            // unchanged.
            if(result >= 0)
            {
                _indexDetails.Count++;
                _indexDetails.Store(stream, transaction);
            }

            return result;
        }

        public int Update(Stream stream, IITransaction transaction, TKey key, TValue value)
        {
            WriteLock(transaction);

            // Update never changes a key or the number of entries, so the details are not stored
            // again. A missing key returns -1.
            var result = GetNode(stream).Update(stream, transaction, new KeyPointer() { Key = key, Position = -1 }, value);

            return result;
        }

        public int Remove(Stream stream, IITransaction transaction, TKey key)
        {
            WriteLock(transaction);

            // Removal can cascade: an emptied leaf is unlinked from its siblings and removed from
            // its parent, and a changed first key is passed upward.
            var result = GetNode(stream).Remove(stream, transaction, new KeyPointer() { Key = key, Position = -1 });
            // Count drops only when the key was found. A missing key returns -1.
            if (result >= 0)
            {
                _indexDetails.Count--;
                _indexDetails.Store(stream, transaction);
            }

            return result;
        }

        #region INodeParent
        /// <summary>
        /// Reached only when the root itself splits. The old root and the new sibling become the
        /// two children of a freshly allocated non-leaf root, so the tree grows by one level.
        /// </summary>
        void INodeParent.RecordSplit(Stream stream, IITransaction transaction, Node node)
        {
            //First, create a new root node
            var newRoot = AllocateNewNode(stream, transaction, NodeType.Nonleaf);
            newRoot.Parent = this;

            // Separators are each child's first key, so after this, lookups below the sibling's
            // first key go to the old root and the rest go to the sibling.
            var firstKey = _rootNode.Keys[0].Key;
            // Node.Add with a Node argument stores the child's page position as the 8-byte value
            // and sets the child's Parent to the node that received the entry.
            newRoot.Add(stream, transaction, new KeyPointer() { Key = firstKey }, _rootNode);
            newRoot.Add(stream, transaction, new KeyPointer() { Key = node.Keys[0].Key }, node);

            // Both children are pointed at the new root explicitly before the cached root is
            // replaced.
            _rootNode.Parent = newRoot;
            node.Parent = newRoot;
            _rootNode = newRoot;

            // Persisting InitialPagePosition makes the next Initialize start from the new root.
            _indexDetails.InitialPagePosition = _rootNode.Position;
            _indexDetails.Store(stream, transaction);
        }

        //Called by a child node its children gets updated and the key that gets moved is the first. This information is required because the information stored elsewhere has to be updated.
        void INodeParent.UpdatedKey(Stream stream, IITransaction transaction, KeyPointer originalKeyPointer, TKey newKey)
        {
            //In this case, the root node will never change.
        }

        /// <summary>
        /// Called when the root's last entry has been removed. A non-leaf root is freed and
        /// replaced by a fresh empty leaf, so the tree shrinks back to one page. An empty leaf root
        /// is kept as it is.
        /// </summary>
        void INodeParent.RemoveNode(Stream stream, IITransaction transaction, KeyPointer keyPointer, Node node)
        {
            var mainNode = GetNode(stream);

            if (mainNode.NodeType == NodeType.Nonleaf)
            {
                // Only the root page is freed here. The emptied child whose removal led here is
                // freed by Node.RemoveNode after this call returns.
                _pageManager.ReleasePage(stream, transaction, mainNode);
                // Resets _rootNode, _rootPagePosition and the stored root position to the new
                // empty leaf.
                AllocateInitialNode(stream, transaction);
            }
        }
        #endregion

        #region Data Retrieval
        /// <summary>
        /// Descends through ClosetNode in each non-leaf node to one leaf and binary-searches that
        /// leaf. A missing key yields default(TValue).
        /// </summary>
        public TValue Get(Stream stream, TKey key)
        {
            return ReadLock(() =>
            {
                return GetNode(stream).GetValue(stream, new KeyPointer() { Key = key });
            });
        }

        ///<summary>Get a collection of entries with a given search key.</summary>
        public IEnumerable<IndexEntry<TKey, TValue>> Matching(Stream stream, TKey key, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                // Passing true marks the first leaf reached as the only one that walks on through
                // sibling links. Later leaves are visited with false, so no leaf is walked twice.
                GetNode(stream).Matching(stream, list, new KeyPointer() { Key = key }, true, resultLimit);

                return list;
            });
        }

        /// <summary>
        /// Returns every entry, or the first resultLimit of them, in ascending key order from the
        /// leftmost leaf.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntries(Stream stream, int? resultLimit = null)
        {
            return ReadLock(() =>
            {
                // The array length is the smaller of Count and resultLimit. With Count 50, a limit
                // of 10 gives 10, while a limit of 80 or null gives 50. A negative limit makes the
                // array allocation throw.
                var results = new IndexEntry<TKey, TValue>[resultLimit == null || resultLimit > Count ? Count : resultLimit.Value];
                // A shared write index, passed by ref so each leaf continues filling where the
                // previous leaf stopped.
                var entryIndex = 0;

                GetNode(stream).GetEntries(stream, results, true, ref entryIndex, resultLimit);

                return results;
            });
        }

        /// <summary>
        /// Returns keys strictly greater than key, in ascending order. The descent takes the last
        /// child that may hold key, so equal keys can be stepped past before collecting.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntriesGreaterThan(Stream stream, TKey key, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).GetEntriesGreaterThan(stream, list, new KeyPointer() { Key = key }, true, resultLimit);
                return list;
            });
        }

        /// <summary>
        /// Returns key and everything above it, in ascending order. The descent takes the first
        /// child that may hold key, so no equal entry to its left is missed.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntriesGreaterThanOrEqualTo(Stream stream, TKey key, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).GetEntriesGreaterThanOrEqualTo(stream, list, new KeyPointer() { Key = key }, true, resultLimit);
                return list;
            });
        }

        /// <summary>
        /// Returns key and everything below it. The descent takes the last child that may hold key,
        /// and the leaf walk then goes backwards, prepending whole earlier leaves so the list stays
        /// ascending.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntriesLessThanOrEqualTo(Stream stream, TKey key, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).GetEntriesLessThanOrEqualTo(stream, list, new KeyPointer() { Key = key }, true, resultLimit);
                return list;
            });
        }

        /// <summary>
        /// Returns keys strictly below key. They are collected from the first leaf that may hold
        /// key, and then earlier leaves are prepended so the order stays ascending.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntriesLessThan(Stream stream, TKey key, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).GetEntriesLessThan(stream, list, new KeyPointer() { Key = key }, true, resultLimit);
                return list;
            });
        }

        /// <summary>
        /// Returns every entry whose key compares unequal, scanning all leaves from left to right.
        /// resultLimit counts only the entries kept.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetNotEqualTo(Stream stream, TKey key, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var entries = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).NotEqualTo(stream, entries, new KeyPointer() { Key = key }, true, resultLimit);
                return entries;
            });
        }

        /// <summary>
        /// Returns the smallest count entries in ascending order. count is clamped to Count, so
        /// with 3 entries GetTop(10) returns an array of 3.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetTop(Stream stream, int count)
        {
            return ReadLock(() =>
            {
                count = count > Count ? Count : count;
                var result = new IndexEntry<TKey, TValue>[count];
                var entryIndex = 0;

                GetNode(stream).GetTop(stream, result, count, true, ref entryIndex);
                return result;
            });
        }

        /// <summary>
        /// Returns the largest count entries in ascending order. The rightmost leaf is read
        /// backwards, and each entry goes into the next lower array slot.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetBottom(Stream stream, int count)
        {
            return ReadLock(() =>
            {
                count = count > Count ? Count : count;
                var result = new IndexEntry<TKey, TValue>[count];

                // count is passed by ref and serves as the write cursor. For count 3 the leaves
                // fill slots 2, 1 and 0, and the walk stops once it reaches 0.
                GetNode(stream).GetBottom(stream, result, true, ref count);
                return result;
            });
        }

        /// <summary>
        /// Tests every entry from the leftmost leaf onward and keeps those the predicate accepts.
        /// resultLimit counts kept entries, and the scan stops once that many are kept.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> Where(Stream stream, Func<IndexEntry<TKey, TValue>, bool> predicate, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var entries = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).Where(stream, entries, true, predicate, resultLimit);

                return entries;
            });
        }

        /// <summary>
        /// Returns ascending entries from the smallest up to, but not including, the first entry
        /// the predicate rejects.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> WhileFromTop(Stream stream, Func<IndexEntry<TKey, TValue>, bool> predicate)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).GetEntriesWhileFromTop(stream, list, true, predicate);

                return list;
            });
        }

        /// <summary>
        /// Returns entries from the largest down to the first rejected one. Unlike GetBottom, the
        /// list comes back in descending order.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> WhileFromBottom(Stream stream, Func<IndexEntry<TKey, TValue>, bool> predicate)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).WhileFromBottom(stream, list, true, predicate);

                return list;
            });
        }

        /// <summary>
        /// Returns keys from key1 to key2, both included, in ascending order.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntriesBetweenInclusive(Stream stream, TKey key1, TKey key2, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).BetweenInclusive(stream, list, new KeyPointer() { Key = key1 }, new KeyPointer() { Key = key2 }, true, resultLimit);
                return list;
            });
        }

        /// <summary>
        /// Returns keys strictly between key1 and key2, in ascending order.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntriesBetweenExclusive(Stream stream, TKey key1, TKey key2, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).BetweenExclusive(stream, list, new KeyPointer() { Key = key1 }, new KeyPointer() { Key = key2 }, true, resultLimit);
                return list;
            });
        }

        /// <summary>
        /// Returns keys above key1 up to and including key2: an entry equal to key1 is skipped and
        /// key2 is kept.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntriesGreaterThanAndIncluding(Stream stream, TKey key1, TKey key2, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).GreaterThanToAndIncluding(stream, list, new KeyPointer() { Key = key1 }, new KeyPointer() { Key = key2 }, true, resultLimit);
                return list;
            });
        }

        /// <summary>
        /// Returns keys from key1, included, up to key2, excluded.
        /// </summary>
        public IEnumerable<IndexEntry<TKey, TValue>> GetEntriesGreaterNotIncluding(Stream stream, TKey key1, TKey key2, int? resultLimit)
        {
            return ReadLock(() =>
            {
                var list = new List<IndexEntry<TKey, TValue>>();
                GetNode(stream).GreaterThanNotIncluding(stream, list, new KeyPointer() { Key = key1 }, new KeyPointer() { Key = key2 }, true, resultLimit);
                return list;
            });
        }
        #endregion

        /// <summary>
        /// A leaf entry is a key followed by a fixed-size TValue. Leaves form a doubly linked chain
        /// through the previous/next page positions in their header, and every range read walks
        /// that chain from the first leaf the descent reaches.
        /// </summary>
        class LeafNodeState : NodeStateBase<TValue>
        {
            /// <summary>
            /// 21 bytes: the 5-byte common header plus two 8-byte sibling positions.
            /// </summary>
            public const int LEAF_NODE_PAGE_HEADER_SIZE = NODE_PAGE_HEADER_SIZE + 16;
            /// <summary>
            /// Offset 5 (1 + 4) holds the previous leaf's page position, which is 0 for the
            /// leftmost leaf.
            /// </summary>
            public const int PREVIOUS_NODE_POSITION = NODE_ENTRY_COUNT_POSITION + sizeof(int);
            /// <summary>
            /// Offset 13 (5 + 8) holds the next leaf's page position, which is 0 for the rightmost
            /// leaf.
            /// </summary>
            public const int NEXT_NODE_POSITION = PREVIOUS_NODE_POSITION + sizeof(long);

            public override int PageHeaderSize
            {
                get
                {
                    return LEAF_NODE_PAGE_HEADER_SIZE;
                }
            }

            /// <summary>
            /// Size of a leaf value, measured once from a sample TValue. LoadKeysFromPage and
            /// AddValue step by it, so every value must report this same StorageSize.
            /// </summary>
            int _valueSize;

            public LeafNodeState(Index<TKey, TValue> index) : base(index)
            {
                var value = new TValue();
                index._initStorageObject?.Invoke(value);

                _valueSize = value.StorageSize;
            }

            /// <summary>
            /// Creates a fresh value for each entry read, applying the optional initializer before
            /// bytes are retrieved into it.
            /// </summary>
            TValue CreateValue(Node node)
            {
                var obj = new TValue();
                Index._initStorageObject?.Invoke(obj);

                return obj;
            }

            /// <summary>
            /// A leaf has no child pages, so only its own page is freed. The links in neighbouring
            /// leaves are not changed here.
            /// </summary>
            public override void Release(Stream stream, IITransaction transaction, Node node)
            {
                Index._pageManager.ReleasePage(stream, transaction, node);
            }

            /// <summary>
            /// Inserts newNode directly after originalNode in the leaf chain after a split. With a
            /// chain A &lt;-&gt; C, splitting A into A and B gives A &lt;-&gt; B &lt;-&gt; C, and
            /// C's previous link now points to B.
            /// </summary>
            public override void SetSiblings(Stream stream, IITransaction transaction, Node originalNode, Node newNode)
            {
                // Read before originalNode's next link is overwritten below, because the new node
                // needs the old value as its own next link.
                var nodeInFrontOfOriginalsPosition = originalNode.ReadLong(NEXT_NODE_POSITION);

                //set up the new nodes sibling references.
                newNode.Write(PREVIOUS_NODE_POSITION, originalNode.Position, transaction);
                newNode.Write(NEXT_NODE_POSITION, nodeInFrontOfOriginalsPosition, transaction);

                //set up the original nodes sibling references
                originalNode.Write(NEXT_NODE_POSITION, newNode.Position, transaction);

                // Zero means originalNode was the rightmost leaf, so no neighbour needs its
                // previous link changed.
                if (nodeInFrontOfOriginalsPosition > 0)
                {
                    //Change the previous position of the node infront of the original node to the new one.
                    var oldNode = originalNode.Index._pageManager.GetPage<Node>(stream, nodeInFrontOfOriginalsPosition, n =>
                    {
                        // Loaded with no parent, because only its previous link is written and no
                        // parent has to be told.
                        n.Initialize(originalNode.Index, null);
                    });

                    oldNode.Write(PREVIOUS_NODE_POSITION, newNode.Position, transaction);
                }
            }

            /// <summary>
            /// Unlinks an emptied leaf before its parent frees the page. With A &lt;-&gt; B
            /// &lt;-&gt; C and B removed, A's next becomes C and C's previous becomes A. At an end
            /// of the chain the zero link is copied across, which marks the neighbour as the new
            /// end.
            /// </summary>
            public override void MergeSiblings(Stream stream, IITransaction transaction, Node node)
            {
                var previousNodePosition = node.ReadLong(PREVIOUS_NODE_POSITION);
                var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);

                if (previousNodePosition != 0)
                {
                    //Change the previous node.
                    var previousNode = Index._pageManager.GetPage<Node>(stream, previousNodePosition, n =>
                    {
                        n.Initialize(Index, null);
                    });

                    previousNode.Write(NEXT_NODE_POSITION, nextNodePosition, transaction);
                }

                if (nextNodePosition != 0)
                {
                    //Change the next node.
                    var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                    {
                        n.Initialize(Index, null);
                    });

                    nextNode.Write(PREVIOUS_NODE_POSITION, previousNodePosition, transaction);
                }
            }

            /// <summary>
            /// A leaf value writes its own bytes into the node page at the given offset.
            /// </summary>
            protected override void StoreValue(IITransaction transaction, Node node, int position, TValue value)
            {
                value.Store(node, position, transaction);
            }

            public override int ValueSize
            {
                get { return _valueSize; }
            }

            /// <summary>
            /// Inserts into a leaf. The out node, which tells where the entry landed, matters only
            /// when child pointers are added to non-leaf nodes.
            /// </summary>
            public override int Add(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, TValue value)
            {
                Node finalNode;

                return AddValue(stream, transaction, node, keyPointer, value, out finalNode);
            }

            public override int Remove(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer)
            {
                return RemoveValue(stream, transaction, node, keyPointer);
            }

            /// <summary>
            /// Overwrites the value bytes in place at the matching entry. The key bytes and the
            /// order are untouched, so no parent needs to be told. Returns 0 when the key is found
            /// and -1 otherwise.
            /// </summary>
            public override int Update(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, TValue value)
            {
                var index = node.Keys.BinarySearch(keyPointer);
                if (index >= 0)
                {
                    // The stored KeyPointer supplies the real value offset, which the caller's
                    // pointer does not carry.
                    keyPointer = node.Keys[index];

                    value.Store(node, keyPointer.Position, transaction);

                    return 0;
                }

                return -1;
            }

            /// <summary>
            /// With duplicate keys this returns whichever equal entry List.BinarySearch lands on.
            /// </summary>
            public override TValue GetValue(Stream stream, Node node, KeyPointer keyPointer)
            {
                var index = node.Keys.BinarySearch(keyPointer);
                if (index >= 0)
                {
                    var item = CreateValue(node);
                    item.Retrieve(node, node.Keys[index].Position);

                    return item;
                }

                return default(TValue);
            }

            /// <summary>
            /// Collects the run of entries equal to key, starting from the first of the run in this
            /// leaf. It then follows next links for as long as each further leaf turns out to hold
            /// only matching keys.
            /// </summary>
            public override void Matching(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                // Never negative: a missing key yields its insertion point, which equals
                // Keys.Count when every key in this leaf is smaller. In that case the loop adds
                // nothing and the walk moves on to the next leaf.
                var initialPostionResult = GetFirstPosition(node, keyPointer);

                if (initialPostionResult >= 0)
                {
                    for (var i = initialPostionResult; i < node.Keys.Count && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                    {
                        var current = node.Keys[i];

                        // The first unequal key ends the run. Returning here also skips the
                        // sibling walk, because keys only grow further right.
                        if (current.CompareTo(keyPointer) == 0)
                        {
                            var value = CreateValue(node);
                            value.Retrieve(node, current.Position);

                            list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                        }
                        else
                            return;
                    }

                    // Only the leaf reached by the descent walks its siblings; recursive calls
                    // pass false.
                    if (initialNode)
                    {
                        var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);

                        while (nextNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                        {
                            var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                            {
                                n.Initialize(Index, null);
                            });

                            var countBefore = list.Count;
                            Matching(stream, nextNode, list, keyPointer, false, resultLimit);

                            // Walking continues only when the whole next leaf matched. If that
                            // leaf has 4 keys and 4 were added, the walk goes on; if only 2 were
                            // added, the run ended inside it and the walk stops.
                            if (nextNode.Count == list.Count - countBefore)
                                nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                            else
                                break;
                        }
                    }
                }
            }

            protected override TValue RetrieveValue(Node node, int position)
            {
                var obj = CreateValue(node);
                obj.Retrieve(node, position);

                return obj;
            }

            /// <summary>
            /// Returns the index of the last entry equal to key, or the insertion point when none
            /// is equal. List.BinarySearch can land anywhere in a run of equal keys, so when the
            /// key's MatchValues is above zero the position moves right across equal neighbours.
            /// With keys 5,7,7,7,9 and key 7 landing on index 2, the result is 3; key 8 gives 4.
            /// </summary>
            protected int GetLastPosition(Node node, KeyPointer keyPointer)
            {
                var position = node.Keys.BinarySearch(keyPointer);
                if (position < 0)
                    return ~position;

                if (keyPointer.Key.MatchValues > 0)
                {
                    while (position < node.Count - 1 && node.Keys[position + 1].CompareTo(keyPointer) == 0)
                        position++;
                }

                return position;
            }

            /// <summary>
            /// Mirror of GetLastPosition that moves left to the first entry of an equal run. With
            /// keys 5,7,7,7,9 and a landing on index 2, the result is 1; key 6 gives 1, the first
            /// larger key.
            /// </summary>
            protected int GetFirstPosition(Node node, KeyPointer keyPointer)
            {
                var position = node.Keys.BinarySearch(keyPointer);
                if (position < 0)
                    return ~position;

                if (keyPointer.Key.MatchValues > 0)
                {
                    while (position > 0 && node.Keys[position - 1].CompareTo(keyPointer) == 0)
                        position--;
                }

                return position;
            }

            /// <summary>
            /// Copies entries into the caller's array from entryIndex onward and then walks next
            /// links. Without a limit only the leaf sizes bound entryIndex, so the array sized from
            /// Count must have room for every leaf entry.
            /// </summary>
            public override void GetEntries(Stream stream, Node node, IndexEntry<TKey, TValue>[] values, bool initialNode, ref int entryIndex, int? resultLimit)
            {
                for (var i = 0; i < node.Keys.Count && (!resultLimit.HasValue || entryIndex < resultLimit.Value); i++)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    values[entryIndex] = new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value };
                    entryIndex++;
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || entryIndex < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        // Later leaves are visited with false, so only this loop moves along the
                        // chain.
                        GetEntries(stream, nextNode, values, false, ref entryIndex, resultLimit);

                        nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Copies every entry of one leaf, either appended or inserted at the front in order.
            /// With a list of 5,6 and a leaf holding 1,2, inserting at positions 0 and 1 gives
            /// 1,2,5,6. resultLimit is not consulted here.
            /// </summary>
            void GetAllEntries(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, bool insertAtBegining)
            {
                for (var i = 0; i < node.Keys.Count; i++)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    if (!insertAtBegining)
                    {
                        list.Add(new IndexEntry<TKey, TValue>()
                        {
                            Key = current.Key,
                            Value = value
                        });
                    }
                    else
                    {
                        list.Insert(i, new IndexEntry<TKey, TValue>()
                        {
                            Key = current.Key,
                            Value = value
                        });
                    }
                }
            }

            /// <summary>
            /// On the first leaf, while the list is still empty, the start is the last entry equal
            /// to key or its insertion point. On later leaves the start is 0, since every key there
            /// lies further right.
            /// </summary>
            public override void GetEntriesGreaterThan(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                var i = list.Count == 0 ? GetLastPosition(node, keyPointer) : 0;

                if (i < node.Keys.Count)
                { 
                    var currentKey = node.Keys[i];
                    // Steps past the equal entry found. With keys 10,20,30 and key 20 the start
                    // moves from 1 to 2, giving only 30; key 25 gives 2 with nothing skipped.
                    // Equal keys before the found one are all passed only when GetLastPosition
                    // moved to the end of the run, that is, when MatchValues is above zero.
                    if (currentKey.CompareTo(keyPointer) == 0)
                        i++;

                    for (; i < node.Keys.Count && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                    {
                        var current = node.Keys[i];
                        var value = CreateValue(node);

                        value.Retrieve(node, current.Position);

                        list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                    }
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        GetEntriesGreaterThan(stream, nextNode, list, keyPointer, false, resultLimit);

                        nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Starts at the first entry equal to key, or else at the first larger one, and takes
            /// the rest of this leaf and then the following leaves.
            /// </summary>
            public override void GetEntriesGreaterThanOrEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                var initialPosition = GetFirstPosition(node, keyPointer);
                if (initialPosition < node.Keys.Count)
                {
                    for (var i = initialPosition; i < node.Keys.Count && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                    {
                        var current = node.Keys[i];
                        var value = CreateValue(node);

                        value.Retrieve(node, current.Position);

                        list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                    }
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        GetEntriesGreaterThanOrEqualTo(stream, nextNode, list, keyPointer, false, resultLimit);

                        nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Takes entries from the start of this leaf through the last one not above key, then
            /// prepends whole earlier leaves reached through previous links.
            /// </summary>
            public override void GetEntriesLessThanOrEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                var index = GetLastPosition(node, keyPointer);
                // Steps back when the position is past the end or holds a larger key. With keys
                // 10,20,30, key 25 gives 2 and then 1, so 10 and 20 are taken. Key 30 keeps 2 and
                // takes all three. Key 5 goes from 0 to -1 and takes none here.
                if (index >= node.Keys.Count || keyPointer.CompareTo(node.Keys[index]) < 0)
                    index--;

                // Because the loop counts up from index 0, a limit keeps the smallest entries of
                // this leaf.
                for (var i = 0; i <= index && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                }

                if (initialNode)
                {
                    var previousNodePosition = node.ReadLong(PREVIOUS_NODE_POSITION);
                    // The limit is checked only before each earlier leaf, and GetAllEntries then
                    // copies that whole leaf.
                    while (previousNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var previousNode = Index._pageManager.GetPage<Node>(stream, previousNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        GetAllEntries(stream, previousNode, list, true);

                        previousNodePosition = previousNode.ReadLong(PREVIOUS_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Takes the entries of this leaf that are strictly below key, then prepends earlier
            /// leaves.
            /// </summary>
            public override void GetEntriesLessThan(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                var startPosition = GetFirstPosition(node, keyPointer);
                    
                // Moves to the last entry not above key, as in GetEntriesLessThanOrEqualTo.
                if(startPosition >= node.Keys.Count || keyPointer.CompareTo(node.Keys[startPosition]) < 0)
                    startPosition--;

                // Returns here when no entry of this leaf is at or below key, which also skips the
                // walk over earlier leaves.
                if (startPosition < 0)
                    return;

                var currentKey = node.Keys[startPosition];
                // Drops an equal key. With keys 10,20,30, key 20 goes from 1 to 0 and takes only
                // 10. Key 10 goes from 0 to -1 and takes nothing here, but earlier leaves are
                // still walked.
                if (currentKey.CompareTo(keyPointer) == 0)
                    startPosition--;

                for (var i = 0; i <= startPosition && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                }

                if (initialNode)
                {
                    var previousNodePosition = node.ReadLong(PREVIOUS_NODE_POSITION);
                    while (previousNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var previousNode = Index._pageManager.GetPage<Node>(stream, previousNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        GetAllEntries(stream, previousNode, list, true);

                        previousNodePosition = previousNode.ReadLong(PREVIOUS_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Scans every entry of each leaf. Equal keys are skipped but do not end the scan.
            /// </summary>
            public override void GetNotEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                for (var i = 0; i < node.Keys.Count && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                {
                    var current = node.Keys[i];

                    if (current.CompareTo(keyPointer) != 0)
                    {
                        var value = CreateValue(node);

                        value.Retrieve(node, current.Position);

                        list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                    }
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        GetNotEqualTo(stream, nextNode, list, keyPointer, false, resultLimit);

                        nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Fills entries in ascending order until entryIndex reaches count, which Index.GetTop
            /// has already clamped to Count.
            /// </summary>
            public override void GetTop(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, int count, bool initialNode, ref int entryIndex)
            {
                for (var i = 0; i < node.Keys.Count && count != entryIndex; i++)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    entries[entryIndex] = new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value };
                    entryIndex++;
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && count != entryIndex)
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        GetTop(stream, nextNode, entries, count, false, ref entryIndex);

                        nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Reads this leaf from its last key downward, decrementing count before each write,
            /// then moves to earlier leaves until count reaches 0.
            /// </summary>
            public override void GetBottom(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int count)
            {
                for (var i = node.Keys.Count - 1; i >= 0 && count != 0; i--)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    entries[--count] = new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value };
                }

                if (initialNode)
                {
                    var previousNodePosition = node.ReadLong(PREVIOUS_NODE_POSITION);
                    while (previousNodePosition != 0 && count != 0)
                    {
                        var previousNode = Index._pageManager.GetPage<Node>(stream, previousNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        GetBottom(stream, previousNode, entries, false, ref count);

                        previousNodePosition = previousNode.ReadLong(PREVIOUS_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Every entry is read into a value before the predicate sees it. The limit counts only
            /// accepted entries.
            /// </summary>
            public override void Where(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate, int? resultLimit)
            {
                for (var i = 0; i < node.Keys.Count && (!resultLimit.HasValue || entries.Count < resultLimit.Value); i++)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    var entry = new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value };

                    if (predicate(entry))
                    {
                        entries.Add(entry);
                    }
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || entries.Count < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        Where(stream, nextNode, entries, false, predicate, resultLimit);

                        nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                    }
                }
            }

            /// <summary>
            /// Returns false as soon as the predicate rejects an entry, which also stops the
            /// caller's sibling loop. True means every entry seen so far passed.
            /// </summary>
            public override bool GetEntriesWhileFromTop(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate)
            {
                for (var i = 0; i < node.Keys.Count; i++)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    var entry = new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value };

                    if (predicate(entry))
                    {
                        entries.Add(entry);
                    }
                    else
                        return false;
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0)
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        // A rejection in a later leaf ends the whole walk.
                        if (!GetEntriesWhileFromTop(stream, nextNode, entries, false, predicate))
                            return false;

                        nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                    }
                }

                return true;
            }

            /// <summary>
            /// Mirror of GetEntriesWhileFromTop that runs from the last entry backward through
            /// previous links, so the list ends up in descending key order.
            /// </summary>
            public override bool WhileFromBottom(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate)
            {
                for (var i = node.Keys.Count - 1; i >= 0; i--)
                {
                    var current = node.Keys[i];
                    var value = CreateValue(node);

                    value.Retrieve(node, current.Position);

                    var entry = new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value };

                    if (predicate(entry))
                    {
                        entries.Add(entry);
                    }
                    else
                        return false;
                }

                if (initialNode)
                {
                    var previousNodePosition = node.ReadLong(PREVIOUS_NODE_POSITION);
                    while (previousNodePosition != 0)
                    {
                        var previousNode = Index._pageManager.GetPage<Node>(stream, previousNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        if (!WhileFromBottom(stream, previousNode, entries, false, predicate))
                            return false;

                        previousNodePosition = previousNode.ReadLong(PREVIOUS_NODE_POSITION);
                    }
                }

                return true;
            }

            /// <summary>
            /// Collects from the first entry at or above key1 while keys are at or below key2.
            /// Later leaves go through GetEntriesLessThanOrEqualTo with key2, which takes a leaf's
            /// prefix up to key2.
            /// </summary>
            public override void BetweenInclusive(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                var pos = GetFirstPosition(node, keyPointer1);
                if (pos < node.Keys.Count)
                {
                    for (var i = pos; i < node.Keys.Count && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                    {
                        var current = node.Keys[i];
                        // A CompareTo result below 1 means at or below key2. The first larger key
                        // returns at once, which also ends the sibling walk.
                        if (current.CompareTo(keyPointer2) < 1)
                        {
                            var value = CreateValue(node);
                            value.Retrieve(node, current.Position);

                            list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                        }
                        else
                            return;
                    }
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        var countBefore = list.Count;
                        // With initialNode false, GetEntriesLessThanOrEqualTo does not walk
                        // backwards; it takes only this leaf's entries up to key2.
                        GetEntriesLessThanOrEqualTo(stream, nextNode, list, keyPointer2, false, resultLimit);

                        // A leaf taken in full means key2 may lie further right. A shorter take
                        // means the range ended inside this leaf.
                        if (nextNode.Count == list.Count - countBefore)
                            nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                        else
                            break;
                    }
                }
            }

            /// <summary>
            /// Starts as GetEntriesGreaterThan does, after the entry equal to key1, and keeps keys
            /// below key2. Later leaves go through GetEntriesLessThan with key2.
            /// </summary>
            public override void BetweenExclusive(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                var i = list.Count == 0 ? GetLastPosition(node, keyPointer1) : 0;
                if (i < node.Keys.Count)
                {

                    var currentKey = node.Keys[i];
                    if (currentKey.CompareTo(keyPointer1) == 0)
                        i++;

                    for (; i < node.Keys.Count && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                    {
                        var current = node.Keys[i];
                        if (current.CompareTo(keyPointer2) < 0)
                        {
                            var value = CreateValue(node);
                            value.Retrieve(node, current.Position);

                            list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                        }
                        else
                            return;
                    }
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        var countBefore = list.Count;
                        // With initialNode false, GetEntriesLessThan takes only this leaf's
                        // entries below key2 and does not walk backwards.
                        GetEntriesLessThan(stream, nextNode, list, keyPointer2, false, resultLimit);

                        if (nextNode.Count == list.Count - countBefore)
                            nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                        else
                            break;
                    }
                }
            }

            /// <summary>
            /// Starts at the first entry at or above key1, so key1 itself is included, and stops at
            /// the first key that is not below key2.
            /// </summary>
            public override void GreaterThanNotIncluding(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                var initialPos = GetFirstPosition(node, keyPointer1);
                if (initialPos < node.Keys.Count)
                {
                    if (!resultLimit.HasValue || list.Count < resultLimit.Value)
                    {
                        for (var i = initialPos; i < node.Keys.Count && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                        {
                            var current = node.Keys[i];
                            if (current.CompareTo(keyPointer2) < 0)
                            {
                                var value = CreateValue(node);
                                value.Retrieve(node, current.Position);

                                list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                            }
                            else
                                return;
                        }
                    }
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        var countBefore = list.Count;
                        GetEntriesLessThan(stream, nextNode, list, keyPointer2, false, resultLimit);

                        if (nextNode.Count == list.Count - countBefore)
                            nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                        else
                            break;
                    }
                }
            }

            /// <summary>
            /// Skips the entry equal to key1, as GetEntriesGreaterThan does, and keeps keys up to
            /// and including key2. Later leaves go through GetEntriesLessThanOrEqualTo with key2.
            /// </summary>
            public override void GreaterThanAndIncluding(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                var i = list.Count == 0 ? GetLastPosition(node, keyPointer1) : 0;
                if (i < node.Keys.Count)
                {

                    var currentKey = node.Keys[i];
                    if (currentKey.CompareTo(keyPointer1) == 0)
                        i++;

                    for (; i < node.Keys.Count && (!resultLimit.HasValue || list.Count < resultLimit.Value); i++)
                    {
                        var current = node.Keys[i];
                        var result = current.CompareTo(keyPointer2);
                        if (result < 1)
                        {
                            var value = CreateValue(node);
                            value.Retrieve(node, current.Position);

                            list.Add(new IndexEntry<TKey, TValue>() { Key = current.Key, Value = value });
                        }
                        else
                            return;
                    }
                }

                if (initialNode)
                {
                    var nextNodePosition = node.ReadLong(NEXT_NODE_POSITION);
                    while (nextNodePosition != 0 && (!resultLimit.HasValue || list.Count < resultLimit.Value))
                    {
                        var nextNode = Index._pageManager.GetPage<Node>(stream, nextNodePosition, n =>
                        {
                            n.Initialize(Index, null);
                        });

                        var countBefore = list.Count;
                        GetEntriesLessThanOrEqualTo(stream, nextNode, list, keyPointer2, false, resultLimit);

                        if (nextNode.Count == list.Count - countBefore)
                            nextNodePosition = nextNode.ReadLong(NEXT_NODE_POSITION);
                        else
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A non-leaf entry is a separator key followed by an 8-byte child page position.
        /// RecordSplit and UpdatedKey keep each separator equal to its child's first key. Every
        /// call picks one child and delegates to it, so only leaves return data.
        /// </summary>
        class NonLeafNodeState : NodeStateBase<long>
        {
            public override int PageHeaderSize
            {
                get
                {
                    // Non-leaf nodes have no sibling links, so their entries start right after the
                    // 5-byte common header.
                    return NODE_PAGE_HEADER_SIZE;
                }
            }

            public NonLeafNodeState(Index<TKey, TValue> index) : base(index)
            {
            }

            /// <summary>
            /// Descends one level per call until a leaf answers.
            /// </summary>
            public override TValue GetValue(Stream stream, Node node, KeyPointer keyPointer)
            {
                var closetNode = ClosetNode(stream, node, keyPointer);
                return closetNode.GetValue(stream, keyPointer);
            }

            /// <summary>
            /// Non-leaf nodes are not chained, so a split leaves no links to repair.
            /// </summary>
            public override void SetSiblings(Stream stream, IITransaction transaction, Node originalNode, Node newNode)
            {
                //Do nothing.
            }

            public override void MergeSiblings(Stream stream, IITransaction transaction, Node node)
            {
                //Do nothing
            }

            int GetClosetPosition(Node node,  KeyPointer keyPointer)
            {
                return GetClosetPosition(node, node.Keys, keyPointer);
            }

            /// <summary>
            /// Chooses the child whose range covers key: the last separator not above key, or 0
            /// when key is below all of them. With keys 10,20,30, key 25 gives 2 and then 1, the
            /// child starting at 20. Key 20 gives 1, key 35 gives 3 (equal to Count) and then 2,
            /// and key 5 gives 0.
            /// </summary>
            int GetClosetPosition(Node node, List<KeyPointer> keys, KeyPointer keyPointer)
            {
                var position = keys.BinarySearch(keyPointer);
                if (position < 0)
                    position = ~position;

                // Position 0 stays even when keys[0] is larger, so keys below every separator
                // still go to the first child.
                if (position != 0)
                {
                    if (keys.Count == position || keys[position].CompareTo(keyPointer) != 0)
                        position--; //If the key found isnt exact. We have to take the previous node.
                }

                return position;
            }

            int GetLastPosition(Node node, KeyPointer keyPointer)
            {
                return GetLastPosition(node, node.Keys, keyPointer);
            }

            /// <summary>
            /// Works like GetClosetPosition and then, when MatchValues is above zero, moves right
            /// over separators equal to key, so the descent reaches the last child that can hold
            /// that key. With keys 10,20,20,30 and key 20 landing on 1, the result is 2.
            /// </summary>
            int GetLastPosition(Node node, List<KeyPointer> keys, KeyPointer keyPointer)
            {
                var position = keys.BinarySearch(keyPointer);
                if (position < 0)
                    position = ~position;

                if (position != 0)
                {
                    if (keys.Count == position || keys[position].CompareTo(keyPointer) != 0)
                        position--; //If the key found isnt exact. We have to take the previous node.
                }

                if (keyPointer.Key.MatchValues > 0)
                {
                    while (position < node.Count - 1 && node.Keys[position + 1].CompareTo(keyPointer) == 0)
                        position++;
                }

                return position;
            }

            int GetFirstPosition(Node node, KeyPointer keyPointer)
            {
                return GetFirstPosition(node, node.Keys, keyPointer);
            }

            /// <summary>
            /// Works like GetClosetPosition and then, when MatchValues is above zero, steps left
            /// while the chosen separator equals key. It ends on the child before the first equal
            /// separator, because that child's tail may also hold the key. With keys 10,20,20,30
            /// and key 20 landing on 1, the result is 0, the child starting at 10.
            /// </summary>
            int GetFirstPosition(Node node, List<KeyPointer> keys, KeyPointer keyPointer)
            {
                var position = keys.BinarySearch(keyPointer);
                if (position < 0)
                    position = ~position;

                if (position != 0)
                {
                    if (keys.Count == position || keys[position].CompareTo(keyPointer) != 0)
                        position--; //If the key found isnt exact. We have to take the previous node.
                }

                if (keyPointer.Key.MatchValues > 0)
                {
                    while (position > 0 && node.Keys[position].CompareTo(keyPointer) == 0)
                        position--;
                }

                return position;
            }

            /// <summary>
            /// Descends into the child given by GetFirstPosition, so the leaf walk starts at or
            /// before the first equal key.
            /// </summary>
            public override void Matching(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                //find the node that the value could be in.
                var initialPosition = GetFirstPosition(node, node.Keys, keyPointer);
                
                if (initialPosition >= 0)
                {
                    var nextNode = GetNodeFromKey(stream, node, node.Keys[initialPosition]);
                    nextNode.Matching(stream, entries, keyPointer, initialNode, resultLimit);
                }
            }

            /// <summary>
            /// Frees the whole subtree depth first: each child is released recursively before this
            /// node's own page.
            /// </summary>
            public override void Release(Stream stream, IITransaction transaction, Node node)
            {
                for (var i = 0; i < node.Count; i++)
                {
                    var inner = GetNodeFromKey(stream, node, node.Keys[i]);
                    inner.Release(stream, transaction);
                }

                Index._pageManager.ReleasePage(stream, transaction, node);
            }

            /// <summary>
            /// Loads the child chosen by GetClosetPosition. Add, Update, Remove and GetValue all
            /// descend through it.
            /// </summary>
            Node ClosetNode(Stream stream, Node node, KeyPointer keyPointer)
            {
                var position = GetClosetPosition(node, keyPointer);
                // Relies on the node holding at least one entry. An emptied non-leaf node is
                // removed by its parent, or, if it is the root, replaced by a leaf.
                var closetKeyPointer = node.Keys[position];

                return GetNodeFromKey(stream, node, closetKeyPointer);
            }

            /// <summary>
            /// Non-leaf values are 8-byte child page positions.
            /// </summary>
            public override int ValueSize
            {
                get { return sizeof(long); }
            }

            /// <summary>
            /// Routes the insert to the child chosen by GetClosetPosition. A key below every
            /// separator goes to the first child, whose first key then changes and is passed up
            /// through UpdatedKey.
            /// </summary>
            public override int Add(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, TValue value)
            {
                var n = ClosetNode(stream, node, keyPointer);
                return n.Add(stream, transaction, keyPointer, value);
            }

            public override int Update(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, TValue value)
            {
                var n = ClosetNode(stream, node, keyPointer);
                return n.Update(stream, transaction, keyPointer, value);
            }

            public override int Remove(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer)
            {
                var n = ClosetNode(stream, node, keyPointer);
                return n.Remove(stream, transaction, keyPointer);
            }

            protected override void StoreValue(IITransaction transaction, Node node, int position, long value)
            {
                node.Write(position, value, transaction);
            }

            protected override long RetrieveValue(Node node, int position)
            {
                return node.ReadLong(position);
            }

            /// <summary>
            /// The entry's value at keyPointer.Position is the child's page position. The child is
            /// loaded with this node as its parent, so its splits and removals are reported here.
            /// </summary>
            Node GetNodeFromKey(Stream stream, Node node, KeyPointer keyPointer)
            {
                var position = node.ReadLong(keyPointer.Position);

                var child = Index._pageManager.GetPage<Node>(stream, position, n =>
                {
                    n.Initialize(Index, node);
                });
                // Assigned here as well as in the initializer, so the child refers to this node as
                // its parent after the call returns.
                child.Parent = node;

                return child;
            }

            /// <summary>
            /// Follows the first separator down to the leftmost leaf, and the leaf then walks right
            /// through sibling links.
            /// </summary>
            public override void GetEntries(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int entryIndex, int? resultLimit)
            {
                var position = node.Keys[0];

                var child = GetNodeFromKey(stream, node, position);
                child.GetEntries(stream, entries, initialNode, ref entryIndex, resultLimit);
            }

            public override void GetEntriesGreaterThan(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                // GetLastPosition sends the descent to the last child that may hold key, where
                // GetEntriesGreaterThan steps past equal keys before collecting.
                var i = GetLastPosition(node, keyPointer);

                var child = GetNodeFromKey(stream, node, node.Keys[i]);
                child.GetEntriesGreaterThan(stream, list, keyPointer, initialNode, resultLimit);
            }

            public override void GetEntriesGreaterThanOrEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                var i = GetFirstPosition(node, keyPointer);

                var child = GetNodeFromKey(stream, node, node.Keys[i]);
                child.GetEntriesGreaterThanOrEqualTo(stream, list, keyPointer, initialNode, resultLimit);
            }

            /// <summary>
            /// Also goes to the last child that may hold key, because this query's leaf walk runs
            /// backwards from there.
            /// </summary>
            public override void GetEntriesLessThanOrEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                var i = GetLastPosition(node, keyPointer);

                var child = GetNodeFromKey(stream, node, node.Keys[i]);
                child.GetEntriesLessThanOrEqualTo(stream, list, keyPointer, initialNode, resultLimit);
            }

            /// <summary>
            /// Goes to the first child that may hold key. Equal keys there are excluded, and
            /// earlier leaves are reached backwards.
            /// </summary>
            public override void GetEntriesLessThan(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                var i = GetFirstPosition(node, keyPointer);

                var child = GetNodeFromKey(stream, node, node.Keys[i]);
                child.GetEntriesLessThan(stream, list, keyPointer, initialNode, resultLimit);
            }

            /// <summary>
            /// Starts from the leftmost leaf, because every entry has to be checked.
            /// </summary>
            public override void GetNotEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                var position = node.Keys[0];

                var child = GetNodeFromKey(stream, node, position);
                child.NotEqualTo(stream, list, keyPointer, initialNode, resultLimit);
            }

            public override void GetTop(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, int count, bool initialNode, ref int entryIndex)
            {
                var position = node.Keys[0];

                var child = GetNodeFromKey(stream, node, position);
                child.GetTop(stream, entries, count, initialNode, ref entryIndex);
            }

            /// <summary>
            /// The last separator leads to the rightmost leaf, where the backward walk starts.
            /// </summary>
            public override void GetBottom(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int count)
            {
                var position = node.Keys[node.Keys.Count - 1];

                var child = GetNodeFromKey(stream, node, position);
                child.GetBottom(stream, entries, initialNode, ref count);
            }

            public override void Where(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate, int? resultLimit)
            {
                var position = node.Keys[0];

                var child = GetNodeFromKey(stream, node, position);
                child.Where(stream, entries, initialNode, predicate, resultLimit);
            }

            public override bool GetEntriesWhileFromTop(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate)
            {
                var position = node.Keys[0];

                var child = GetNodeFromKey(stream, node, position);
                return child.GetEntriesWhileFromTop(stream, entries, initialNode, predicate);
            }

            public override bool WhileFromBottom(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate)
            {
                var position = node.Keys[node.Keys.Count - 1];

                var child = GetNodeFromKey(stream, node, position);
                return child.WhileFromBottom(stream, entries, initialNode, predicate);
            }

            public override void BetweenInclusive(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                // Inclusive lower bounds such as this one descend with GetFirstPosition. Exclusive
                // lower bounds (BetweenExclusive, GreaterThanAndIncluding) use GetLastPosition,
                // matching where the leaf starts collecting.
                var i = GetFirstPosition(node, keyPointer1);

                var child = GetNodeFromKey(stream, node, node.Keys[i]);
                child.BetweenInclusive(stream, list, keyPointer1, keyPointer2, initialNode, resultLimit);
            }

            public override void BetweenExclusive(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                var i = GetLastPosition(node, keyPointer1);

                var child = GetNodeFromKey(stream, node, node.Keys[i]);
                child.BetweenExclusive(stream, list, keyPointer1, keyPointer2, initialNode, resultLimit);
            }

            public override void GreaterThanNotIncluding(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                var i = GetFirstPosition(node, keyPointer1);

                var child = GetNodeFromKey(stream, node, node.Keys[i]);
                child.GreaterThanNotIncluding(stream, list, keyPointer1, keyPointer2, initialNode, resultLimit);
            }

            public override void GreaterThanAndIncluding(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                var i = GetLastPosition(node, keyPointer1);

                var child = GetNodeFromKey(stream, node, node.Keys[i]);
                child.GreaterThanToAndIncluding(stream, list, keyPointer1, keyPointer2, initialNode, resultLimit);
            }
        }

        #region Node Code

        ///<summary>Not Leaf Node - Holds keys to search for and node position that the key resides in.
        ///Leaf Node - Holds keys to search for and the position of the value.
        ///</summary>
        class Node : Page, INodeParent
        {
            /// <summary>
            /// The shared leaf or non-leaf strategy, chosen from the type byte on the first
            /// Initialize. While it is null, the page's keys have not been parsed.
            /// </summary>
            INodeStateBase _nodeState;

            /// <summary>
            /// Index and Parent are reassigned on every call, but the type, count and keys are
            /// parsed only once per Node object, guarded by _nodeState.
            /// </summary>
            public void Initialize(Index<TKey, TValue> index, INodeParent parent)
            {
                Index = index;

                Parent = parent;

                if(_nodeState == null)
                {
                    // Any type byte other than Leaf's 0 is read as Nonleaf.
                    NodeType = this.ReadByte(NODE_TYPE_POSITION) == (byte)NodeType.Leaf ? NodeType.Leaf : NodeType.Nonleaf;
                    _nodeState = NodeType == NodeType.Leaf ? index._leafNodeState : (INodeStateBase)index._nonLeafNodeState;
                    // Count must be read before LoadKeysFromPage, which loops over it.
                    Count = this.ReadInt(NODE_ENTRY_COUNT_POSITION);
                    Keys = new List<KeyPointer>();

                    _nodeState.LoadKeysFromPage(this);
                }
            }

            /// <summary>
            /// Byte offset just past the last entry, where the next appended entry goes.
            /// LoadKeysFromPage computes it, and every insert, removal and split moves it.
            /// </summary>
            public int NextKeyPosition { get; set; }

            /// <summary>
            /// In-memory copy of the stored entry count. Every change is written back at
            /// NODE_ENTRY_COUNT_POSITION.
            /// </summary>
            public int Count { get; set; }

            public NodeType NodeType { get; private set; }

            /// <summary>
            /// The non-leaf node above, or the Index for the root, which is told about splits,
            /// first-key changes and removal. It is null for nodes loaded only to follow sibling
            /// links.
            /// </summary>
            public INodeParent Parent { get; set; }

            public Node PendingParent { get; set; }

            public Index<TKey, TValue> Index { get; private set; }

            /// <summary>
            /// Keys in ascending order, each paired with its value's byte offset. Binary searches
            /// depend on this order, and every page edit keeps the offsets in step with the bytes.
            /// </summary>
            public List<KeyPointer> Keys { get; set; }

            ///<summary>Release all the pages that this node allocated.</summary>
            public void Release(Stream stream, IITransaction transaction)
            {
                _nodeState.Release(stream, transaction, this);
            }

            /// <summary>
            /// Valid only on a non-leaf node, since it casts the state to NonLeafNodeState. Stores
            /// node's page position under keyPointer.
            /// </summary>
            public int Add(Stream stream, IITransaction transaction, KeyPointer keyPointer, Node node)
            {
                Node finalNode;

                var returnValue = ((NonLeafNodeState)_nodeState).AddValue(stream, transaction, this, keyPointer, node.Position, out finalNode); //Call the add value function but tell it not to traverse up the tree.
                // finalNode is the node that actually took the entry, which may be a new sibling
                // if this node split, so the child's Parent stays correct.
                node.Parent = finalNode;

                return returnValue;
            }

            public int Add(Stream stream, IITransaction transaction, KeyPointer keyPointer, TValue value)
            {
                return _nodeState.Add(stream, transaction, this, keyPointer, value);
            }

            public int Update(Stream stream, IITransaction transaction, KeyPointer keyPointer, TValue value)
            {
                return _nodeState.Update(stream, transaction, this, keyPointer, value);
            }

            public int Remove(Stream stream, IITransaction transaction, KeyPointer keyPointer)
            {
                return _nodeState.Remove(stream, transaction, this, keyPointer);
            }

            public TValue GetValue(Stream stream, KeyPointer keyPointer)
            {
                return _nodeState.GetValue(stream, this, keyPointer);
            }

            public void Matching(Stream stream, List<IndexEntry<TKey, TValue>> entries, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                _nodeState.Matching(stream, this, entries, keyPointer, initialNode, resultLimit);
            }

            /// <summary>
            /// A child has split, so this adds a separator for the new sibling's first key. That
            /// may split this node in turn and pass the split further up.
            /// </summary>
            public void RecordSplit(Stream stream, IITransaction transaction, Node node)
            {
                Add(stream, transaction, new KeyPointer() { Key = node.Keys[0].Key }, node);
            }

            /// <summary>
            /// Removes the separator of an emptied child, which may empty this node and cascade
            /// upward, and then frees the child's page.
            /// </summary>
            public void RemoveNode(Stream stream, IITransaction transaction, KeyPointer keyPointer, Node node)
            {
                _nodeState.RemoveValue(stream, transaction, this, keyPointer);

                Index._pageManager.ReleasePage(stream, transaction, node);
            }

            /// <summary>
            /// Replaces the separator that held a child's old first key, both in Keys and in the
            /// page bytes. When that separator is this node's own first key, the change is passed
            /// up as well.
            /// </summary>
            public void UpdatedKey(Stream stream, IITransaction transaction, KeyPointer originalKeyPointer, TKey newKey)
            {
                var keyIndex = Keys.BinarySearch(originalKeyPointer);
                var keyPointer = Keys[keyIndex];

                keyPointer.Key = newKey;
                Keys[keyIndex] = keyPointer;

                // Key bytes sit directly before the value, so they start at Position -
                // StorageSize.
                keyPointer.Key.Store(this, keyPointer.Position - keyPointer.Key.StorageSize, transaction);

                //If this was the first key that was changed we need to notify the parent accordingly.
                if (keyIndex == 0)
                {
                    Parent.UpdatedKey(stream, transaction, originalKeyPointer, newKey);
                }
            }

            public void Where(Stream stream, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate, int? resultLimit)
            {
                _nodeState.Where(stream, this, entries, initialNode, predicate, resultLimit);
            }

            public bool GetEntriesWhileFromTop(Stream stream, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate)
            {
                return _nodeState.GetEntriesWhileFromTop(stream, this, entries, initialNode, predicate);
            }

            public bool WhileFromBottom(Stream stream, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate)
            {
                return _nodeState.WhileFromBottom(stream, this, entries, initialNode, predicate);
            }

            public void GetEntries(Stream stream, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int entryIndex, int? resultLimit)
            {
                _nodeState.GetEntries(stream, this, entries, initialNode, ref entryIndex, resultLimit);
            }

            public void GetEntriesGreaterThan(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                _nodeState.GetEntriesGreaterThan(stream, this, list, keyPointer, initialNode, resultLimit);
            }

            public void GetEntriesGreaterThanOrEqualTo(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                _nodeState.GetEntriesGreaterThanOrEqualTo(stream, this, list, keyPointer, initialNode, resultLimit);
            }

            public void GetEntriesLessThanOrEqualTo(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                _nodeState.GetEntriesLessThanOrEqualTo(stream, this, list, keyPointer, initialNode, resultLimit);
            }

            public void GetEntriesLessThan(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                _nodeState.GetEntriesLessThan(stream, this, list, keyPointer, initialNode, resultLimit);
            }

            public void NotEqualTo(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit)
            {
                _nodeState.GetNotEqualTo(stream, this, list, keyPointer, initialNode, resultLimit);
            }

            public void GetTop(Stream stream, IndexEntry<TKey, TValue>[] entries, int count, bool initialNode, ref int entryIndex)
            {
                _nodeState.GetTop(stream, this, entries, count, initialNode, ref entryIndex);
            }

            public void GetBottom(Stream stream, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int count)
            {
                _nodeState.GetBottom(stream, this, entries, initialNode, ref count);
            }

            public void BetweenInclusive(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                _nodeState.BetweenInclusive(stream, this, list, keyPointer1, keyPointer2, initialNode, resultLimit);
            }

            public void BetweenExclusive(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                _nodeState.BetweenExclusive(stream, this, list, keyPointer1, keyPointer2, initialNode, resultLimit);
            }

            public void GreaterThanNotIncluding(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                _nodeState.GreaterThanNotIncluding(stream, this, list, keyPointer1, keyPointer2, initialNode, resultLimit);
            }

            public void GreaterThanToAndIncluding(Stream stream, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit)
            {
                _nodeState.GreaterThanAndIncluding(stream, this, list, keyPointer1, keyPointer2, initialNode, resultLimit);
            }
        }

        /// <summary>
        /// Stored as the first byte of every node page.
        /// </summary>
        enum NodeType : byte
        {
            Leaf = 0, 
            Nonleaf = 1
        }

        /// <summary>
        /// Pairs a key with the page offset of its value. It is a struct, so entries in Keys are
        /// copied out, changed and stored back.
        /// </summary>
        struct KeyPointer : IComparable<KeyPointer>
        {
            public TKey Key;
            public int Position;

            public int CompareTo(KeyPointer other)
            {
                // Only keys are compared, so a BinarySearch on Keys ignores Position, and a search
                // pointer with Position -1 or 0 still finds stored entries.
                return Key.CompareTo(other.Key);
            }
        }

        ///<summary>Nodes are divided into leaf and non leaf. Each have different behaviour.</summary>
        interface INodeParent
        {
            //Called by node when it splits
            void RecordSplit(Stream stream, IITransaction transaction, Node node);

            //Called by a child node its children gets updated and the key that gets moved is the first. This information is required because the information stored elsewhere has to be updated.
            void UpdatedKey(Stream stream, IITransaction transaction, KeyPointer originalKeyPointer, TKey newKey);

            //Called by a child node when it is removed.  So the parent can remove it and change nodes other nodes sibling references if neccessairy.
            void RemoveNode(Stream stream, IITransaction transaction, KeyPointer keyPointer, Node node);
        }

        /// <summary>
        /// Lets Node hold either state in one field. Every method receives the Node it works on.
        /// </summary>
        interface INodeStateBase
        {
            void Release(Stream stream, IITransaction transaction, Node node);
            int Add(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, TValue value);
            int Remove(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer);
            int Update(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, TValue value);
            TValue GetValue(Stream stream, Node node, KeyPointer keyPointer);
            void LoadKeysFromPage(Node node);
            int RemoveValue(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer);
            void Matching(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            void GetEntries(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int entryIndex, int? resultLimit);
            void GetEntriesGreaterThan(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            void GetEntriesGreaterThanOrEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            void GetEntriesLessThanOrEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            void GetEntriesLessThan(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            void GetNotEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            void GetTop(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, int count, bool initialNode, ref int entryIndex);
            void GetBottom(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int count);
            void Where(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate, int? resultLimit);
            bool GetEntriesWhileFromTop(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate);
            bool WhileFromBottom(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate);
            void BetweenInclusive(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit);
            void BetweenExclusive(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit);
            void GreaterThanNotIncluding(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit);
            void GreaterThanAndIncluding(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit);

        }

        /// <summary>
        /// Page-level logic shared by both node kinds. T is the stored value type: TValue for
        /// leaves and long child positions for non-leaf nodes. AddValue and RemoveValue edit a
        /// node's bytes and its Keys together and raise split, first-key and removal events to the
        /// parent.
        /// </summary>
        abstract class NodeStateBase<T> : INodeStateBase
        {
            public abstract int ValueSize
            {
                get;
            }

            protected abstract void StoreValue(IITransaction transaction, Node node, int position, T value);
            protected abstract T RetrieveValue(Node node, int position);

            public abstract int Add(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, TValue value);
            public abstract int Remove(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer);
            public abstract TValue GetValue(Stream stream, Node node, KeyPointer keyPointer);
            public abstract int Update(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, TValue value);

            public abstract void Matching(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            public abstract void GetEntries(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int entryIndex, int? resultLimit);
            public abstract void GetEntriesGreaterThan(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            public abstract void GetEntriesGreaterThanOrEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            public abstract void GetEntriesLessThanOrEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            public abstract void GetEntriesLessThan(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            public abstract void GetNotEqualTo(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer, bool initialNode, int? resultLimit);
            public abstract void GetTop(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, int count, bool initialNode, ref int entryIndex);
            public abstract void GetBottom(Stream stream, Node node, IndexEntry<TKey, TValue>[] entries, bool initialNode, ref int count);
            public abstract void Where(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate, int? resultLimit);
            public abstract bool GetEntriesWhileFromTop(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate);
            public abstract bool WhileFromBottom(Stream stream, Node node, List<IndexEntry<TKey, TValue>> entries, bool initialNode, Func<IndexEntry<TKey, TValue>, bool> predicate);
            public abstract void BetweenInclusive(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit);
            public abstract void BetweenExclusive(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit);
            public abstract void GreaterThanNotIncluding(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit);
            public abstract void GreaterThanAndIncluding(Stream stream, Node node, List<IndexEntry<TKey, TValue>> list, KeyPointer keyPointer1, KeyPointer keyPointer2, bool initialNode, int? resultLimit);

            /// <summary>
            /// Offset where entries begin: 21 for leaves and 5 for non-leaf nodes.
            /// </summary>
            public abstract int PageHeaderSize
            {
                get;
            }
            
            public abstract void SetSiblings(Stream stream, IITransaction transaction, Node originalNode, Node newNode);
            public abstract void MergeSiblings(Stream stream, IITransaction transaction, Node node);
            public abstract void Release(Stream stream, IITransaction transaction, Node node);

            protected IIDatabase Database { get; private set; }
            protected Index<TKey, TValue> Index { get; private set; }

            protected NodeStateBase(Index<TKey, TValue> index)
            {
                Index = index;
            }

            /// <summary>
            /// Rebuilds Keys and NextKeyPosition by walking Count entries from the header onward.
            /// For a leaf with 4-byte keys and 8-byte values, key 0 is at 21 with its value at 25,
            /// key 1 is at 33 with its value at 37, and NextKeyPosition ends at 45.
            /// </summary>
            public void LoadKeysFromPage(Node node)
            {
                node.NextKeyPosition = PageHeaderSize;

                if (node.Count > 0)
                {
                    int storagePosition;
                    for (var i = 0; i < node.Count; i++)
                    {
                        var key = new TKey();

                        // Each key object gets the optional initializer before its bytes and size
                        // are read.
                        node.Index._initStorageObject?.Invoke(key);

                        //Will initially contain the position of the search key, then it will contain the position of the value
                        key.Retrieve(node, node.NextKeyPosition);

                        node.NextKeyPosition += key.StorageSize;
                        storagePosition = node.NextKeyPosition;
                        node.NextKeyPosition += ValueSize;

                        node.Keys.Add(new KeyPointer() { Key = key, Position = storagePosition });
                    }
                }
            }

            /// <summary>
            /// Deletes one entry by closing its gap in the page and then keeps the parent in step.
            /// Returns 0 when the key was found and -1 otherwise.
            /// </summary>
            public int RemoveValue(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer)
            {
                var index = node.Keys.BinarySearch(keyPointer);
                if (index >= 0)
                {
                    keyPointer = node.Keys[index];

                    // For the last entry no bytes move; NextKeyPosition simply drops back to where
                    // its key began.
                    if (node.Keys.Count - 1 == index)
                    {
                        //Last value so just remove it.
                        node.NextKeyPosition = keyPointer.Position - keyPointer.Key.StorageSize;
                    }
                    else
                    {
                        // Shifts everything after the entry down over it. With 12-byte entries at
                        // 21, 33 and 45 (NextKeyPosition 57), removing the one at 33 copies 12
                        // bytes from 45 to 33. byteChange is 45 - 33 = 12, NextKeyPosition becomes
                        // 45, and the last entry's value offset moves from 49 to 37.
                        var nextStorageItem = node.Keys[index + 1].Position - keyPointer.Key.StorageSize;
                        var pageBytes = node.Read(nextStorageItem, node.NextKeyPosition - nextStorageItem);
                        node.Write(keyPointer.Position - keyPointer.Key.StorageSize, pageBytes, transaction);

                        var byteChange = nextStorageItem - (keyPointer.Position - keyPointer.Key.StorageSize);
                        node.NextKeyPosition -= byteChange;

                        for (var i = index + 1; i < node.Keys.Count; i++)
                        {
                            var k = node.Keys[i];
                            k.Position -= byteChange;

                            node.Keys[i] = k;
                        }
                    }

                    // Stale bytes past the new NextKeyPosition stay on the page but are never
                    // loaded, because only Count entries are read back.
                    node.Count--;
                    node.Write(NODE_ENTRY_COUNT_POSITION, node.Count, transaction);
                    node.Keys.RemoveAt(index);

                    // An emptied node is unlinked from its siblings before the parent frees its
                    // page, because MergeSiblings reads this node's links.
                    if (node.Keys.Count == 0)
                    {
                        MergeSiblings(stream, transaction, node);
                        node.Parent.RemoveNode(stream, transaction, keyPointer, node);
                    }
                    else if (index == 0)
                    {
                        // A new first key must replace the parent's separator, which the parent
                        // looks up by the removed key.
                        node.Parent.UpdatedKey(stream, transaction, keyPointer, node.Keys[index].Key);
                    }

                    return 0;
                }
                else
                    return -1;
            }

            /// <summary>
            /// Inserts one entry in key order, shifting later entries up, or splits the node when
            /// the page lacks room. A key already present returns -1 with no change; otherwise the
            /// result is 0. finalNode is the node that received the entry, or null for a duplicate.
            /// </summary>
            public int AddValue(Stream stream, IITransaction transaction, Node node, KeyPointer keyPointer, T value, out Node finalNode)
            {
                finalNode = null;
                var index = node.Keys.BinarySearch(keyPointer);
                if (index < 0)
                {
                    // The room test below is strict. With a PageSize of 100, NextKeyPosition 88
                    // and a 12-byte entry, 88 + 12 < 100 fails, so the node splits even though the
                    // entry would end exactly at the page's end.
                    index = ~index;

                    //insert entry into correct place with enough memory for the new node. Check if there is enough buffer space, if so just insert or push the values down, if not, we have to split the node into two halfs and call Insert on the correct child.
                    var totalInsertSize = keyPointer.Key.StorageSize + ValueSize;

                    //Can we store anymore entries on the page
                    if (node.NextKeyPosition + totalInsertSize < node.Index._database.PageSize)
                    {
                        // Inserting before an existing entry moves the bytes from that entry's key
                        // to NextKeyPosition up by the new entry's size. With 12-byte entries at
                        // 21 and 33 (NextKeyPosition 45), inserting at index 1 writes 12 bytes
                        // from 33 at 45. The new key goes to 33 and its value to 37,
                        // NextKeyPosition becomes 57, and the moved entry's value offset changes
                        // from 37 to 49.
                        if (index != node.Keys.Count)
                        {
                            //If we arent writing to the end of the page, then we need to insert and move some things up the page to make space for the new entry.
                            var keyPointerInsert = node.Keys[index];
                            var nextStorageItem = keyPointerInsert.Position - keyPointerInsert.Key.StorageSize;
                            var pageBytes = node.Read(nextStorageItem, node.NextKeyPosition - nextStorageItem);
                            node.Write(nextStorageItem + totalInsertSize, pageBytes, transaction);
                            // The new entry takes over the displaced entry's value offset.
                            keyPointer.Position = keyPointerInsert.Position;

                            //Everything has been pushed forward so there is a new gap to insert the search key and value in.
                            keyPointer.Key.Store(node, nextStorageItem, transaction);
                            nextStorageItem += keyPointer.Key.StorageSize;
                            StoreValue(transaction, node, nextStorageItem, value);
                            node.Keys.Insert(index, keyPointer);
                            node.NextKeyPosition += totalInsertSize;

                            // Later entries' offsets move by the same amount as their bytes did.
                            for (var i = index + 1; i < node.Keys.Count; i++)
                            {
                                var k = node.Keys[i];
                                k.Position += totalInsertSize;

                                node.Keys[i] = k;
                            }

                            // The old first key is passed along so the parent can find the
                            // separator it has to replace.
                            if (index == 0)
                            {
                                //Since we changed the keypointer at 0, we have to notify the parent.
                                node.Parent.UpdatedKey(stream, transaction, keyPointerInsert, node.Keys[index].Key);
                            }
                        }
                        else
                        {
                            // Appends at the end: the key goes at NextKeyPosition, the value
                            // straight after it, and Position records the value offset.
                            keyPointer.Key.Store(node, node.NextKeyPosition, transaction);
                            node.NextKeyPosition += keyPointer.Key.StorageSize;
                            keyPointer.Position = node.NextKeyPosition;

                            StoreValue(transaction, node, node.NextKeyPosition, value);
                            node.NextKeyPosition += ValueSize;

                            node.Keys.Add(keyPointer);
                        }

                        // Count is raised and written only on this direct-insert path. A split
                        // reaches it through the recursive AddValue call.
                        finalNode = node;
                        node.Count++;
                        node.Write(NODE_ENTRY_COUNT_POSITION, node.Count, transaction);
                    }
                    else
                    {
                        //We are at the end of the buffer, we have to split.
                        Node newNode;
                        // Splits when the new key belongs before the end of the node: the upper
                        // part of the entries moves to a new node.
                        if (index != node.Keys.Count)
                        {
                            // Count/2 + 1 entries stay. With 10 entries, 6 stay and 4 move; with
                            // 11, 6 stay and 5 move.
                            var halfwayPoint = node.Keys.Count / 2 + 1;
                            var halfwayKeyPointer = node.Keys[halfwayPoint];
                            // Copies from the halfway entry's key through NextKeyPosition. The new
                            // key's StorageSize is used as the size of the halfway key, so the
                            // keys in a node are taken to share one size.
                            var bytes = node.Read(halfwayKeyPointer.Position - keyPointer.Key.StorageSize, node.NextKeyPosition - halfwayKeyPointer.Position + keyPointer.Key.StorageSize);
                            newNode = node.Index.AllocateNewNode(stream, transaction, node.NodeType, n =>
                            {
                                // This initializer runs inside AllocateNewNode, before node.Count
                                // is cut below, so it writes the number of moved entries.
                                // LoadKeysFromPage then parses the copied bytes.
                                n.Write(NODE_ENTRY_COUNT_POSITION, node.Count - halfwayPoint, transaction);
                                n.Write(PageHeaderSize, bytes, transaction);
                            });

                            node.Count = halfwayPoint;
                            node.Write(NODE_ENTRY_COUNT_POSITION, node.Count, transaction);

                            // The moved bytes stay on this page past the new NextKeyPosition but
                            // are no longer counted or loaded.
                            node.NextKeyPosition = halfwayKeyPointer.Position - keyPointer.Key.StorageSize;
                            node.Keys = node.Keys.GetRange(0, halfwayPoint);

                            // A new key ordering below the new node's first key goes back into the
                            // shortened original node; otherwise it goes into the new node.
                            if (keyPointer.CompareTo(newNode.Keys[0]) == -1)
                            {
                                //We want to put it into the first node
                                AddValue(stream, transaction, node, keyPointer, value, out finalNode);
                            }
                            else
                            {
                                AddValue(stream, transaction, newNode, keyPointer, value, out finalNode);
                            }

                            // The parent gets a separator for the new node, which may split the
                            // parent in turn or, at the root, create a new root.
                            node.Parent.RecordSplit(stream, transaction, newNode);
                        }
                        else
                        {
                            //Splitting in the middle
                            newNode = node.Index.AllocateNewNode(stream, transaction, node.NodeType);
                            // Appending to a full node starts a new node holding only the new key,
                            // while the original stays full, so ascending inserts fill each node
                            // completely.
                            AddValue(stream, transaction, newNode, keyPointer, value, out finalNode);

                            node.Parent.RecordSplit(stream, transaction, newNode); //Record the split and make any neccesairy changes to the tree so any searches will still work.
                        }

                        // Both split paths link the new node after the original in the leaf chain;
                        // for non-leaf nodes this call does nothing.
                        SetSiblings(stream, transaction, node, newNode);
                    }

                }
                else
                    return -1;

                return 0;
            }
        }
        #endregion
    }
}
