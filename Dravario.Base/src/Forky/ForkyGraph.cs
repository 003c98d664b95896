/*
 * Keeps a set of bots and derives a dependency graph from them: vertices are bot ids plus the ids
 * of their linked inputs and outputs, with edges running from input to bot and from bot to output.
 * A topological sort of that graph detects loops. A second, bot-to-bot edge set links each
 * producer of a value to its consumers and is handed to the Hu scheduler, which groups the bots
 * into steps. Execute runs the steps in order and the bots of a step in parallel, then throws
 * every collected error together. Graph data is cached and rebuilt lazily after Touch, which Add,
 * Remove and Clear call; relinking the refs of bots already in the graph is not noticed until
 * Touch is called.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Base.Utils;

namespace Dravario.Base.Forky
{
    public class ForkyGraph : ICollection<ForkyBot>
    {
        /// <summary>
        /// Rebuilds the cached graph first if the collection changed, so callers see current
        /// bot-to-bot edges.
        /// </summary>
        public HashSet<(ulong, ulong)> ObjectEdges
        {
            get
            {
                UpdateGraphData();
                return _objectEdges;
            }
        }
        bool _sortValid = false;

        /// <summary>
        /// Ids of bots in the order they finished the last Execute, followed by 0 when it ends.
        /// </summary>
        public ConcurrentQueue<ulong> ExecutionLog { get; init; } = new ();

        private bool _collectionModified = true;
        private HashSet<ForkyBot> _collection = new ();
        private readonly Dictionary<ulong, ForkyBot> _id2obj = new ();
        private readonly HashSet<ulong> _vertices = new ();
        private readonly HashSet<(ulong, ulong)> _edges = new ();
        private readonly HashSet<(ulong, ulong)> _objectEdges = new ();

        public ForkyGraph() {}

        public ForkyGraph(params ForkyBot[] objects) => Add(objects);

        public ForkyGraph(IEnumerable<ForkyBot> objects)
        {
            foreach (var o in objects)
            {
                Add(o);
            }
        }

        private List<ulong> _sortedVertices = [];
        public IReadOnlyList<ulong> SortedVertices { get { KahnAlgorithm(); return _sortedVertices; } }
        /// <summary>
        /// A sorted list shorter than the vertex set means some vertices could not be ordered, and
        /// that is reported as a loop; an empty graph has no loops.
        /// </summary>
        public bool HasLoops { get { KahnAlgorithm(); return _vertices.Count > 0 && _vertices.Count != SortedVertices.Count; } }

        private void KahnAlgorithm()
        {
          if (_sortValid)
          {
            return;
          }
          UpdateGraphData();
          _sortedVertices = SimpleGraphUtils.KahnAlgorithm(_edges);
          _sortValid = true;
        }

        public List<List<ForkyBot>> Schedule(int parallel = -1)
        {
            // A graph with a loop yields an empty schedule, so Execute runs no bot.
            if (HasLoops)
                return [];

            var vertSched = SimpleGraphUtils.HuScheduler(ObjectEdges, parallel);

            var rv = new List<List<ForkyBot>>();
            foreach (var vertStep in vertSched)
            {
              var step = new List<ForkyBot>();
              step.Capacity = vertStep.Count;
              foreach (var vert in vertStep)
              {
                step.Add(_id2obj[vert]);
              }
              rv.Add(step);
            }
            // Bots with no edge to another bot are not in the edge schedule: they go first.
            var scheduled = vertSched.SelectMany(step => step).ToHashSet();
            var lone = _collection.Where(o => !scheduled.Contains(o.Id)).ToList();
            if (lone.Count > 0)
            {
              // When no bot has an edge, the lone bots form the single step.
              if (rv.Count == 0) rv.Add([]);
              rv[0].AddRange(lone);
            }
            return rv;
        }

        public async Task Execute(CancellationToken cancellationToken = default)
        {
            var options = new ParallelOptions()
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };
            await Execute(options);
        }

        public async Task Execute(ParallelOptions options)
        {
            // The parallelism limit is handed to the scheduler as well as to
            // Parallel.ForEachAsync.
            var schedule = Schedule(options.MaxDegreeOfParallelism);
            ExecutionLog.Clear();
            Exception? localError = null;
            try
            {
                foreach (var step in schedule)
                {
                    await Parallel.ForEachAsync(step, options, async (bot, _) =>
                    {
                        try
                        {
                            await bot.RunAsync(options.CancellationToken);
                        }
                        catch (Exception ex)
                        {
                            // A bot's failure is kept in its Error so the other bots and later
                            // steps still run.
                            bot.Error.Value = ex;
                        }
                        ExecutionLog.Enqueue(bot.Id);
                    });
                }
            }
            catch (Exception ex)
            {
                // Reached when the step loop itself fails, such as on cancellation; the remaining
                // steps are skipped.
                localError = ex;
            }
            finally
            {
                ExecutionLog.Enqueue(0uL); // indicates end of execution
            }

            var errors = new List<Exception>();
            if (localError != null)
            {
                errors.Add(localError);
            }
            // Every bot's Error is collected, including one kept from an earlier run by a bot that
            // was skipped this time because it had nothing to update.
            foreach (var o in this)
            {
                if (o.Error.Value != null)
                {
                  errors.Add(o.Error.Value);
                }
            }
            if (errors.Count > 0)
            {
              throw new AggregateException(errors);
            }
        }

        private void UpdateGraphData()
        {
            // Vertices, edges and object edges are rebuilt only after Touch; otherwise the cached
            // sets stand.
            if (!_collectionModified)
                return;

            _vertices.Clear();
            _edges.Clear();
            _sortValid = false;
            // Build graph data
            foreach (var o in _collection)
            {
                _vertices.Add(o.Id);
                foreach (var input in o.Inputs)
                {
                    if (input.Target != null)
                    {
                        _vertices.Add(input.Id);
                        _edges.Add((input.Id, o.Id));
                    }
                }
                foreach (var output in o.Outputs)
                {
                    _vertices.Add(output.Id);
                    _edges.Add((o.Id, output.Id));
                }
            }
            // Cleared before sorting because KahnAlgorithm calls back into this method, which must
            // then return at once instead of rebuilding again.
            _collectionModified = false;

            KahnAlgorithm(); // Sort and detect loops

            _objectEdges.Clear();
            // Building object edges for Hu scheduler
            if (HasLoops)
                return; // can't build anything
            // These maps hold, for each value id, the bot that outputs it and a bot that reads it;
            // when several bots share one id, the last one seen wins. Example: bot A outputs value
            // 10 and bot B has an input with id 10, which gives the edge (A, B) from either side.
            var objOutputs = new Dictionary<ulong, ulong>();
            var objInputs = new Dictionary<ulong, ulong>();
            foreach (var o in _collection)
            {
                foreach (var input in o.Inputs)
                {
                    if (input.Target != null)
                        objInputs[input.Id] = o.Id;
                }
                foreach (var output in o.Outputs)
                    objOutputs[output.Id] = o.Id;
            }
            foreach (var o in _collection)
            {
                foreach (var i in o.Inputs)
                {
                    if (i.Target != null && objOutputs.TryGetValue(i.Id, out ulong outVert))
                    {
                        _objectEdges.Add((outVert, o.Id));
                    }
                }
                foreach (var oo in o.Outputs)
                {
                    if (objInputs.TryGetValue(oo.Id, out ulong inVert))
                    {
                        _objectEdges.Add((o.Id, inVert));
                    }
                }
            }
        }

        /// <summary>
        /// Marks the cached graph data and the sort as stale; call it after changing the links of
        /// bots already added.
        /// </summary>
        public void Touch()
        {
            _collectionModified = true;
            _sortValid = false;
        }

        public void Add(params ForkyBot[] objects)
        {
            foreach (var o in objects)
            {
                Add(o);
            }
        }

        public void Add(ForkyBot obj)
        {
            Touch();
            _collection.Add(obj);
            _id2obj[obj.Id] = obj;
        }

        public int Count => _collection.Count;

        public bool IsReadOnly => false;

        public void Clear()
        {
            Touch();
            _collection.Clear();
        }

        public bool Contains(ForkyBot item) => _collection.Contains(item);

        public void CopyTo(ForkyBot[] array, int arrayIndex) => _collection.CopyTo(array, arrayIndex);

        public bool Remove(ForkyBot item)
        {
            _id2obj.Remove(item.Id);
            var rv = _collection.Remove(item);
            if (rv)
                Touch();
            return rv;
        }

        public IEnumerator<ForkyBot> GetEnumerator() => _collection.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _collection.GetEnumerator();
    }
}
