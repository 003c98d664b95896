/*
 * Base class for a node that finds its own inputs and outputs by reflection: fields of type
 * ForkyRef or ForkyPtr become inputs, and fields of type ForkyVar or ForkyMem become outputs.
 * RunAsync first checks that every input is linked. It then runs the subclass work in RunIfNeeded
 * only when the newest input version is at least the lowest output version, and it stores any
 * failure of that work in Error instead of throwing it. When the FLIM_PROFILE_BOTS environment
 * variable is "1", each run is timed and written to standard error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravario.Base.Utils;

namespace Dravario.Base.Forky
{
  public class ForkyBot : IForkyNode
  {
    public ulong Id => _id;
    public override int GetHashCode() => _id.GetHashCode();

    public ForkyVar<Exception> Error { get; init; } = new ();

    private readonly IForkyRef[] _inputs;
    public IReadOnlyList<IForkyRef> Inputs => _inputs;

    private readonly IForkyNode[] _outputs;
    public IReadOnlyList<IForkyNode> Outputs => _outputs;

    public ulong Version => 0;

    public bool ShallUpdate
    {
      get
      {
        // Throws ForkyBotNullInputException if any input has no target, even though this is a
        // property read. A bot with no inputs or no outputs never updates. Example: inputs at
        // versions 5 and 3 and outputs at 4 and 7 give 5 >= 4, so the bot runs; equal versions
        // also run.
        if (ThrowIfNullInput() == true && 
            _inputs.Length > 0 && _outputs.Length > 0)
        {
          return _inputs.MaxBy(i => i.Version)!.Version >= _outputs.MinBy(o => o.Version)!.Version;
        }
        return false;
      }
    }

    private readonly ulong _id = ULongId.Next();

    private readonly List<string> _inputNames = new(); // Used for null reference exceptions to point out the source

    /// <summary>
    /// The scan runs in the base constructor, after derived field initializers but before derived
    /// constructor bodies, so only fields set by an initializer are found; a field still null here
    /// is skipped for good.
    /// </summary>
    public ForkyBot()
    {
      var (fields, deps) = VersionedFields(GetType());
      _inputs = fields.ToArray();
      _outputs = deps.ToArray();
    }

    private (List<IForkyRef>, List<IForkyNode>) VersionedFields(Type type)
    {
      var rvFields = new List<IForkyRef>();
      var rvDeps = new List<IForkyNode>();

      var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).ToList();
      // Private fields of the bot classes between this type and ForkyBot are not inherited, so
      // they are added from each of them.
      for (var t = type.BaseType; t != null && t != typeof(ForkyBot); t = t.BaseType)
        fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.IsPrivate));
      foreach (var field in fields)
      {
        var fieldType = field.FieldType;
        if (fieldType.IsGenericType)
        {
          var genericType = fieldType.GetGenericTypeDefinition();
          if (genericType == typeof(ForkyVar<>) ||
            genericType == typeof(ForkyMem<>))
          {
            var oref = field.GetValue(this) as IForkyNode;
            if (oref != null)
            {
              rvDeps.Add(oref);
            }
          }
          if (genericType == typeof(ForkyRef<>) ||
            genericType == typeof(ForkyPtr<>))
          {
            var oref = field.GetValue(this) as IForkyRef;
            if (oref != null)
            {
              // Added together with the ref so that name i describes input i, which
              // ThrowIfNullInput relies on when it walks both lists by the same index.
              _inputNames.Add(PrettyName(field.Name));
              rvFields.Add(oref);
            }
          }
        }
      }
      return (rvFields, rvDeps);
    }

    /// <summary>
    /// Turns "&lt;Input&gt;k__BackingField" into "Input" by taking the text after '&lt;' and before
    /// '&gt;', and turns "MyBot`1" into "MyBot".
    /// </summary>
    private string PrettyName(string name)
    {
      var trimmedIndex = name.IndexOf("k__BackingField");
      if (trimmedIndex > 0)
      {
        return name.Substring(1, trimmedIndex - 1 - 1);
      }
      trimmedIndex = name.IndexOf('`'); // used in generic types and functions
      if (trimmedIndex > 0)
      {
        return name.Substring(0, trimmedIndex);
      }
      return name;
    }

    /// <summary>
    /// Returns true when all inputs are linked; otherwise throws with the bot name and every
    /// unlinked input, as in "MyBot: A, B".
    /// </summary>
    private bool ThrowIfNullInput()
    {
      StringBuilder? sb = null;
      bool addComa = false;
      for (int i = 0; i < _inputNames.Count; i++)
      {
        if (_inputs[i].Target == null)
        {
          if (sb == null)
          {
            sb = new StringBuilder();
            sb.Append(PrettyName(GetType().Name));
            sb.Append(": ");
          }
          if (addComa)
          {
            sb.Append(", ");
          }
          sb.Append(_inputNames[i]);
          addComa = true;
        }
      }
      return sb == null ? true : throw new ForkyBotNullInputException(sb.ToString());
    }

    public virtual async Task RunAsync(CancellationToken cancellationToken = default)
    {
      // ShallUpdate can throw here, and that exception leaves RunAsync instead of landing in
      // Error.
      if (!ShallUpdate)
      {
        return;
      }
      if (_profile)
      {
        var sw = Stopwatch.StartNew();
        await RunAndReport(cancellationToken);
        sw.Stop();
        Console.Error.WriteLine($"[forky] {PrettyName(GetType().Name),-24} {sw.Elapsed.TotalMilliseconds,9:F2} ms");
      }
      else
      {
        await RunAndReport(cancellationToken);
      }
    }

    /// <summary>
    /// Read once per process, when the type is first initialized.
    /// </summary>
    private static readonly bool _profile =
      Environment.GetEnvironmentVariable("FLIM_PROFILE_BOTS") == "1";

    protected async Task RunAndReport(CancellationToken cancellationToken = default)
    {
      try
      {
        await RunIfNeeded(cancellationToken);
        // Success clears any error left from an earlier run.
        Error.Value = null;
      }
      catch (Exception e)
      {
        Error.Value = e;
      }
    }

    protected virtual Task RunIfNeeded(CancellationToken cancellationToken = default) => Task.CompletedTask;
  }

  public class ForkyBotNullInputException : ArgumentException
  {
    public ForkyBotNullInputException(string message) : base(message) { }
  }
}
