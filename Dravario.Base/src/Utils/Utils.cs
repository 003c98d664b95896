using System.Buffers;
using System.Collections.Generic;
using System.Text;

namespace Dravario.Base.Utils
{
    using System.Numerics;

    /// <summary>
    /// Graph helpers take the graph as a sequence of (Predecessor, Successor) edges. A vertex
    /// exists only if it appears in some edge, so an isolated vertex cannot be expressed.
    /// </summary>
    public static class SimpleGraphUtils
    {
        /// <summary>
        /// Implementation of Kahn algorithm for topological sorting. Returns an empty list when the graph contains a cycle.
        /// </summary>
        public static List<T> KahnAlgorithm<T>(this IEnumerable<(T Predecessor, T Successor)> edges) where T : IEquatable<T>
        {
            // Sorted output
            var sorted = new List<T>();
            // Queue with vertexes that have zero indegree
            var waiting = new Queue<T>();
            // Number of remaining predecessors for each task identified by id
            var predecessorCounts = new Dictionary<T, int>();

            // Compute the number of predecessors
            foreach (var (pred, succ) in edges)
            {
                // The edge sequence is enumerated here and again once per dequeued vertex. It must
                // yield the same edges on every pass, and the total cost is vertices times edges.
                if (!predecessorCounts.ContainsKey(pred)) { predecessorCounts[pred] = 0; }
                if (!predecessorCounts.ContainsKey(succ)) { predecessorCounts[succ] = 0; }

                // A duplicate edge is counted twice here and also decremented twice below, so its
                // target's count still reaches zero.
                predecessorCounts[succ]++;
            }

            // The input size
            int size = predecessorCounts.Count;

            // Find all vertexes with no predecessors and add them to the waiting queue in an arbitrary order
            foreach (var pair in predecessorCounts)
            {
                // Dictionary enumeration order breaks ties, so the order among vertices that
                // become ready together is not specified.
                if (pair.Value == 0) waiting.Enqueue(pair.Key);
            }

            // Remove all tasks from the predecessors
            foreach (var pred in waiting)
            {
                // From here on the dictionary holds only vertices still waiting on a predecessor.
                // A vertex leaves it exactly when it is queued.
                predecessorCounts.Remove(pred);
            }

            // While the waiting queue is not empty
            while (waiting.Count > 0)
            {
                // Pick (and remove) an element from this list
                T to_schedule = waiting.Dequeue();
                // ... and add it to the linear ordering
                sorted.Add(to_schedule);

                // For each edge from the picked element to other vertexes
                foreach (var (pred, succ) in edges)
                {
                    // ... remove that edge from the graph
                    // ... if that vertex has now no predecessors, add it to the waiting queue
                    if (pred.Equals(to_schedule))
                    {
                        // succ is still present here. It is removed only when its count reaches
                        // zero, which happens after the last edge into it has been processed.
                        if (--predecessorCounts[succ] == 0)
                        {
                            waiting.Enqueue(succ);
                            predecessorCounts.Remove(succ);
                        }
                    }
                }
            }

            // If the graph is not empty
            if (sorted.Count != size)
                sorted.Clear();

            // An empty edge list also returns an empty list, so an empty result alone does not
            // tell a cycle from an empty graph. Example: (a,b),(b,c) gives [a,b,c], and adding
            // (c,a) gives [].
            return sorted;
        }

        // A node in the graph representing a task
        private class TaskNode<T>
        {
            public T Id;
            public List<T> Predecessors;
            public List<T> Successors;
            /// <summary>
            /// 0 means "not yet computed". Every computed height is at least 1.
            /// </summary>
            public int Height;
            public bool Scheduled;

            public TaskNode(T id)
            {
                Id = id;
                Predecessors = new List<T>();
                Successors = new List<T>();
            }
        }

        /// <summary>
        /// Parallel scheduling algorithm that is used to schedule tasks into levels, where all tasks within the same 
        /// level can be executed simultaneously. This implementation is based on greedy algorithm described by Hu.
        /// The decision criterion for selecting the ready tasks is the maximum remaining level (height). The level of a node 
        /// is defined by its longest path to the exit node of the DAG. At most parallelCount tasks are placed into one level.
        /// </summary>
        public static List<List<T>> HuScheduler<T>(this IEnumerable<(T Predecessor, T Successor)> edges, int parallelCount = 0)
        {
            // This is a map from task-id to the actually running task
            var tasks = new Dictionary<T, TaskNode<T>>();

            // Convert the set of unstructured edges to a DAG graph structure
            if (parallelCount < 0) parallelCount = int.MaxValue;
            // Zero allows one task per processor in each level. A negative value removes the
            // limit.
            if (parallelCount == 0) parallelCount = int.Max(Environment.ProcessorCount, 1);

            // Nodes are created in a pass of their own because a vertex seen again replaces its
            // node. Filling the adjacency lists in this same loop would lose the earlier entries.
            foreach (var (pred, succ) in edges)
            {
                tasks[pred] = new TaskNode<T>(pred);
                tasks[succ] = new TaskNode<T>(succ);
            }

            foreach (var (pred, succ) in edges)
            {
                tasks[pred].Successors.Add(succ);
                tasks[succ].Predecessors.Add(pred);
            }

            // Traverse the graph using DFS algorithm and compute the height of each task node
            int ComputeHeights(T id)
            {
                var node = tasks[id];
                // Memoized, so a successor shared by many paths is computed once. The input is
                // expected to be acyclic.
                if (node.Height != 0)
                    return node.Height;

                if (node.Successors.Count == 0)
                {
                    node.Height = 1;
                }
                else
                {
                    // Example: for a→b→c, c gets 1, b gets 2 and a gets 3. A vertex whose
                    // successors have heights 1 and 3 gets 4.
                    node.Height = 1 + node.Successors.Max(s => ComputeHeights(s));
                }
                return node.Height;
            }

            foreach (var t in tasks.Values)
            {
                t.Height = ComputeHeights(t.Id);
            }

            // Compute scheduling levels for each task
            List<List<T>> schedule = new();
            int remains = tasks.Count;

            while (remains > 0)
            {
                // ToList materialises the ready set before any Scheduled flag changes. A lazy
                // query would see tasks marked during this level and could put a successor in the
                // same level as its predecessor.
                var eligibleTasks = tasks.Values
                    .Where(t => !t.Scheduled && t.Predecessors.All(p => tasks[p].Scheduled))
                    .OrderByDescending(t => t.Height)
                    .ToList();

                List<T> level = [];

                foreach (var t in eligibleTasks)
                {
                    // Ready tasks beyond the cap wait for a later level. Example: four ready roots
                    // with parallelCount 2 give two levels of two.
                    if (level.Count >= parallelCount)
                        break;

                    level.Add(t.Id);
                    t.Scheduled = true;
                    remains--;
                }
                schedule.Add(level);
            }

            // Each inner list holds only tasks whose predecessors all sit in earlier lists. Empty
            // input gives an empty schedule.
            return schedule;
        }
    }

    public static class GuidExtensions
    {
        /// <summary>
        /// A character's position in the alphabet is its digit value. Changing the order or the
        /// length changes every encoded id.
        /// </summary>
        private static readonly string _alphabet64 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        private static readonly string _alphabet36 = "0123456789abcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// The result is the 128-bit value written as a number in base 64. It is not
        /// Convert.ToBase64String of the bytes and has no padding.
        /// </summary>
        public static string ToBase64(this Guid guid) => ToBaseX(guid, _alphabet64);
        public static string ToBase36(this Guid guid) => ToBaseX(guid, _alphabet36);
        /// <summary>
        /// This uses Guid's text form rather than ToBaseX, so its digit order differs from the
        /// other encodings. Parse it back with ToGuidFromBase16.
        /// </summary>
        public static string ToBase16(this Guid guid) => guid.ToString().Replace("-", "");
        public static UInt128 ToUInt128(this Guid guid)
        {
            var bytes = guid.ToByteArray();
            UInt128 id;
            unsafe
            {
                var target = (byte*)&id;
                fixed (byte* source = bytes)
                {
                    // Byte i of ToByteArray becomes byte 15-i of the integer in memory. On a
                    // little-endian host the first array byte is therefore the most significant.
                    for (int i = 0; i < 16; i++)
                        target[15 - i] = source[i];
                }
            }
            return id;
        }

        public static string ToBaseX(this Guid guid, string alphabet)
        {
            UInt128 value = guid.ToUInt128();
            UInt128 baseX = (UInt128)alphabet.Length;
            StringBuilder stringId = new StringBuilder(64);

            // Digits are appended least significant first, with no padding. Guid.Empty gives "",
            // and lengths vary up to 25 characters in base 36 and 22 in base 64. Example: the
            // value 36 in base 36 gives "01".
            while (value != 0)
            {
                int modulo = (int)(value % baseX);
                stringId.Append(alphabet[modulo]);
                value /= baseX;
            }

            return stringId.ToString();
        }

        public static Guid ToGuidFromBase16(this string base16) => new Guid(base16);
        public static Guid ToGuidFromBase36(this string base36) => ToGuidFromBaseX(base36, _alphabet36);
        public static Guid ToGuidFromBase64(this string base64) => ToGuidFromBaseX(base64, _alphabet64);

        public static unsafe Guid ToGuidFromBaseX(string baseX, string alphabet)
        {
            byte* toPtr;
            byte* fromPtr;

            UInt128 id = 0;

            // The string holds the least significant digit first, so it is read in reverse to
            // accumulate from the most significant digit.
            foreach (var c in baseX.Reverse())
            {
                id *= (UInt128)alphabet.Length;
                id += (UInt128)alphabet.IndexOf(c);
            }

            var guid = new Guid();
            toPtr = (byte*)&guid;
            fromPtr = (byte*)&id;

            // Reverses the bytes the same way ToUInt128 does, so encoding and decoding round-trip.
            for (int i = 0; i < 16; i++) toPtr[15 - i] = fromPtr[i];
            return guid;
        }
    }

    public static class JsonSettingsStore
    {
        public static T? LoadFromFile<T>(string path) where T : class
        {
            // A missing file and malformed JSON both yield null. I/O errors such as denied access
            // still throw.
            if (!File.Exists(path)) return null;
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(path)); }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }

        public static void OverlayFromFile<T>(string path, T target) where T : class
        {
            if (!File.Exists(path)) return;
            // Only members present in the file are written; all others keep their current values.
            // Malformed JSON is ignored.
            try { Newtonsoft.Json.JsonConvert.PopulateObject(File.ReadAllText(path), target); }
            catch (Newtonsoft.Json.JsonException) { }
        }

        public static void Save<T>(string path, T data) where T : class
        {
            // Ensure that the directory exists
            var directory = System.IO.Path.GetDirectoryName(path);
            // GetDirectoryName is empty for a bare file name, which then resolves against the
            // current directory.
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            // Write to temp file first then atomically replace
            var tempFile = path + ".tmp";
            // Serializing before touching the disk means a serialization failure leaves both files
            // as they were.
            var data0 = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            // Writing to a sibling temp file first keeps the existing settings intact if the write
            // fails partway.
            System.IO.File.WriteAllText(tempFile, data0);

            // File.Replace requires the destination to exist, so the first save uses Move. A null
            // backup name means no backup copy is kept.
            if (System.IO.File.Exists(path))
                System.IO.File.Replace(tempFile, path, null);
            else
                System.IO.File.Move(tempFile, path);
        }
    }

    public static class ObservableCollectionTools
    {
        public static void Sort<T>(this System.Collections.ObjectModel.ObservableCollection<T> collection, Comparison<T> comparison)
        {
            var sortableList = new List<T>(collection);
            sortableList.Sort(comparison);

            for (int i = 0; i < sortableList.Count; i++)
            {
                // Positions before i already hold their final items, so the search starts at i and
                // an equal item already placed is not taken again. Move raises move notifications
                // rather than a reset. The search makes the whole sort quadratic.
                int j = i;
                while (!EqualityComparer<T>.Default.Equals(collection[j], sortableList[i])) j++;
                collection.Move(j, i);
            }
        }
    }

    public static class RandomExtensions
    {
        public static double NextGaussian(this System.Random random)
        {
            // Generate two uniformly distributed random numbers
            // u1 must be greater than 0
            var u1 = random.NextDouble();
            var u2 = random.NextDouble();

            // Apply the Box-Muller transform to get a standard normal distribution
            var standardNormal = -Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);

            return standardNormal;
        }

        public static double NextGaussian(this System.Random random, double mu, double sigma)
        {
            // sigma is the standard deviation and mu the mean of the result.
            return random.NextGaussian() * sigma + mu;
        }

        public static double NextExponential(this System.Random random)
        {
            // -ln(U) with U uniform is exponential with mean 1.
            return -Math.Log(random.NextDouble());
        }

        public static double NextExponential(this System.Random random, double lambda)
        {
            // lambda is the rate, so the mean is 1/lambda. Example: lambda 4 gives mean 0.25.
            return random.NextExponential() / lambda;
        }
    }

    /// <summary>
    /// The shared count behind the rented wrappers. It starts at 1 for the creator's reference.
    /// </summary>
    public sealed class RefCounter
    {
        // 1 means "alive". When it hits 0, we can dispose.
        private long _refs = 1L;

        public void AddRef()
        {
            // Add a reference
            Interlocked.Increment(ref _refs);
        }

        public bool Release()
        {
            // Release a reference
            long after = Interlocked.Decrement(ref _refs);

            // If after == 0, we know we were the last
            if (after < 0) throw new ObjectDisposedException(nameof(RefCounter));
            // True for exactly one caller: the one that moved the count from 1 to 0, which then
            // owns cleanup. Releasing more times than references were taken throws.
            return after == 0L;
        }
    }

    // High-level class meant to mimic the List<T> which is converted to an interface in most places.
    // Automatically reference counted and pushes the memory to cache instead of garbage.
    public class RentedList<T> : IRefCountedDisposable<RentedList<T>>, IReadOnlyList<T>
    {
        #region Reference counting and memory management
        /// <summary>
        /// Every wrapper returned by AddRef shares this counter and array. Each wrapper must be
        /// disposed exactly once. The array goes back to the pool only when the last one is
        /// disposed.
        /// </summary>
        private         RefCounter?     _refCounter;
        readonly        ArrayPool<T>    _arrayPool;
        private         T[]             _data;
        private         int             _count;

        public T[] Data
        {
            // This is the whole rented array, which may be longer than Count. Span and Memory are
            // trimmed to Count.
            get => _data;
        }

        public Span<T> Span
        {
            get => Data.AsSpan(0, Count);
        }

        public Memory<T> Memory 
        {
            get => Data.AsMemory(0, Count);
        }

        private int disposed_;

        // Construction and destruction
        public RentedList(int count)
            : this(count, ArrayPool<T>.Shared)
        { }

        public RentedList(int count, ArrayPool<T> arrayPool)
        {
            _refCounter = new();
            _arrayPool = arrayPool;
            // Rent may return a longer array than requested, and its contents are not cleared.
            // _count keeps the requested length.
            _data = _arrayPool.Rent(count);
            _count = count;
        }

        private RentedList(RefCounter refCounter, ArrayPool<T> arrayPool, T[] data, int count)
        {
            _refCounter = refCounter;
            _arrayPool = arrayPool;
            _data = data;
            _count = count;
        }

        // Support for interface that is automatically managed and reference counted
        IRefCountedDisposable IRefCountedDisposable.AddRef() => AddRefImpl(); // Call the explicit interface method
        public RentedList<T> AddRef() => AddRefImpl();                        // This method call does the same, but is friendlier
        public RentedList<T> AddRefImpl()
        {
            RefCounter? counter = _refCounter;
            if (counter != null)
            {
                counter.AddRef();
                // The new wrapper shares the array and the counter, but has its own disposed
                // state.
                return new RentedList<T>(counter, _arrayPool, Data, Count);
            }
            throw new ObjectDisposedException(nameof(RentedList<T>));
        }



        protected virtual void Dispose(bool disposing)
        {
            // There is no finalizer here. A wrapper that is never disposed keeps its reference,
            // and the array never returns to the pool.
            if (!disposing) return;

            // Like IRefCountedDisposable, but with other logic inside
            if (Interlocked.Increment(ref disposed_) != 1) return;
            // Only the first Dispose of this wrapper reaches this point, so each wrapper releases
            // at most once.
            if (_refCounter?.Release() == true)
            {
                // Return the rented memory to the cache
                _arrayPool.Return(Data);
            }

            _refCounter = null;
            // After disposal the wrapper reads as an empty list, with no link to an array the pool
            // may hand out again.
            _data = Array.Empty<T>();
            _count = 0;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Reference counting and memory management

        #region Implement IReadOnlyList functionality raw array manipulation

        public T this[int index] { get => _data[index]; }
        public int Count { get => _count; }

        public IEnumerator<T> GetEnumerator()
        {
            return new EnumeratorImpl(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new EnumeratorImpl(this);
        }

        private class EnumeratorImpl : IEnumerator<T>
        {
            private int _index;
            private RentedList<T> _list;

            public EnumeratorImpl(RentedList<T> list)
            {
                _index = -1;
                _list = list;
            }

            public T Current => _list[_index];

            object System.Collections.IEnumerator.Current => Current;

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                // Count is read on each step, so disposing the list during enumeration ends the
                // loop.
                return ++_index < _list.Count;
            }

            public void Reset()
            {
                _index = -1;
            }
        }
        #endregion Implement IReadOnlyList functionality raw array manipulation
    }

    // A mid-level class that dynamically rents memory of desired size from a cache and returns it on dispose.
    // Supports reference counting, so that I can safely pass it to the task that takes a while to finish and expects memory to be available.
    public class RentedMemory<T> : IRefCountedDisposable<RentedMemory<T>>
    {
        /// <summary>
        /// Same sharing rule as RentedList: dispose each wrapper once. The array is returned when
        /// the last reference is released.
        /// </summary>
        private             ArrayPool<T>    _arrayPool;
        private             RefCounter?     _counter;
        private             T[]             _array;
        private             Memory<T>       _memory;

        public              T[]             Array => _array;
        public              Memory<T>       Memory => _memory;
        public              Span<T>         Span => _memory.Span;
        /// <summary>
        /// Indexes the whole rented array, which can be longer than Memory.
        /// </summary>
        public              T               this[int index] { get => _array[index]; set => _array[index] = value; }

        // Prevent empty instantiation
        private RentedMemory()
        {
            // Used only by AddRef, whose initializer overwrites every field.
            _arrayPool = ArrayPool<T>.Shared;
            _counter = default;
            _array = [];
            _memory = Memory<T>.Empty;
        }

        public RentedMemory(int capacity)
            : this(capacity, ArrayPool<T>.Shared)
        { }

        public RentedMemory(int capacity, ArrayPool<T> arrayPool)
        {
            _arrayPool = arrayPool;
            _counter = new RefCounter();
            _array = arrayPool.Rent(capacity);
            // Memory and Span are trimmed to the requested capacity. The array itself may be
            // longer.
            _memory = _array.AsMemory(0, capacity);
        }

        public RentedMemory<T> AddRef()
        {
            if (_counter is not null)
            {
                _counter.AddRef();
                return new RentedMemory<T>()
                {
                    _arrayPool = _arrayPool,
                    _counter = _counter,
                    _array = _array,
                    _memory = _memory
                };
            }
            throw new ObjectDisposedException(nameof(RentedMemory<T>));
        }

        IRefCountedDisposable IRefCountedDisposable.AddRef() => AddRef();

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;

            var counter = _counter;
            // A second Dispose on the same wrapper finds the counter null and returns, so it
            // releases at most once.
            if (counter is null) return;

            if (counter.Release())
            {
                // Only the last release returns the array. Until then other wrappers may still be
                // using it.
                _arrayPool.Return(_array);
            }
            _counter = default;
            _array = [];
            _memory = Memory<T>.Empty;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public static class RentedMemoryExtensions
    {
        public static RentedMemory<T> RentMemory<T>(this ArrayPool<T> arrayPool, int capacity)
        {
            return new RentedMemory<T>(capacity, arrayPool);
        }
    }


    /// <summary>
    /// A fixed-size ring holding the most recent Length values. PushElement requires a length of at
    /// least 1.
    /// </summary>
    public class ScalarRollingBuffer
    {
        private readonly int length_;
        private int _pushIndex;
        private double[] _data;

        public ScalarRollingBuffer(int length)
        {
            length_ = length;
            _pushIndex = 0;
            _data = new double[length];
        }

        public int Length { get => length_; }

        public void PushElement(double newVal)
        {
            _data[_pushIndex] = newVal;
            _pushIndex++;
            // After wrapping, _pushIndex always points at the oldest value, which is the next to
            // be overwritten.
            if (_pushIndex == length_) { _pushIndex = 0; }
        }

        public double[] RetrieveData()
        {
            double[] buf = new double[length_];
            // Reading from the oldest slot gives oldest-first output. Example: length 3 after
            // pushing 1,2,3,4 stores [4,2,3] with index 1 and returns [2,3,4]. Slots never written
            // appear as leading zeros.
            int localIndex = _pushIndex;

            for (int i = 0; i < length_; i++)
            {
                buf[i] = _data[localIndex];

                localIndex++;
                if (localIndex == length_) { localIndex = 0; }
            }
            return buf;
        }

        public void ClearBuffer()
        {
            // The index is not reset. All slots are zero, so the output still lists zeros before
            // newer values.
            _data = new double[length_];
        }
    }

    /// <summary>
    /// Detailed metadata for a file or directory
    /// </summary>
    public class StatInfo
    {
        public bool IsDirectory { get; set; }
        public bool IsSymlink { get; set; }
        public bool IsRegularFile { get; set; }
        public long Size { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public int Mode { get; set; }
    }

    public static class ULongId
    {
        /// <summary>
        /// Increment returns the new value, so the first id is 1. Ids are unique within the process
        /// until the value wraps.
        /// </summary>
        private static ulong _id = 0L;

        // Thread-safe ID generation
        public static ulong Next() => Interlocked.Increment(ref _id);
    }

    /// <summary>
    /// An implementation of the very fast XortShift32 PRS generator algorithm in c#
    /// https://en.wikipedia.org/wiki/Xorshift
    /// </summary>
#pragma warning disable IDE1006 //Naming Styles
    public class XorShift32
#pragma warning restore IDE1006 //Naming Styles
    {
        public XorShift32(uint state)
        {
            // A state of 0 never changes, and Next then returns 0 forever. Any nonzero seed works.
            State = state;
        }

        /// <summary>
        /// The fixed default seed gives the same sequence on every run.
        /// </summary>
        public XorShift32() : this(7u)
        { }

        public uint State
        {
            get; set;
        }

        /// <summary>
        /// Get next pseudo random sequence.
        /// </summary>
        /// <returns>value of pseudo random sequence</returns>
        public uint Next()
        {
            var x = State;
            // With the shift triple 13, 17, 5, a nonzero state cycles through all 2^32-1 nonzero
            // values.
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            // The output is also the new state, so setting State to an output resumes the sequence
            // from that point.
            return State = x;
        }
    }

    /// <summary>
    /// An implementation of the very fast XortShift64 PRS generator algorithm in c#
    /// https://en.wikipedia.org/wiki/Xorshift
    /// </summary>
#pragma warning disable IDE1006 //Naming Styles
    public class XorShift64
#pragma warning restore IDE1006 //Naming Styles
    {
        public XorShift64(ulong state)
        {
            State = state;
        }

        public XorShift64() : this(7ul)
        { }

        public ulong State
        {
            get; set;
        }

        /// <summary>
        /// Get next pseudo random sequence.
        /// </summary>
        /// <returns>value of pseudo random sequence</returns>
        public ulong Next()
        {
            var x = State;
            // The 64-bit variant uses the shift triple 13, 7, 17.
            x ^= x << 13;
            x ^= x >> 7;
            x ^= x << 17;
            return State = x;
        }
    }
}
