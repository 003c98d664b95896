/*
 * Extension helpers that link one variable into one or more refs and return the variable so calls
 * can be chained, and that test string variables and refs for emptiness.
 */
namespace Dravario.Base.Forky
{
  public static class Extensions
  {
    public static IForkyVar<T> Link<T>(this IForkyVar<T> from, ForkyRef<T> to)
    {
      to.Link(from);
      return from;
    }

    public static IForkyVar<T> Link<T>(this IForkyVar<T> from, params ForkyRef<T>[] to)
    {
      foreach (var t in to)
      {
        t.Link(from);
      }
      return from;
    }

    public static bool IsEmpty(this IForkyVar<string> strVar) => strVar.Value == null || strVar.Value.Length == 0;

    /// <summary>
    /// A ref with no target counts as empty too.
    /// </summary>
    public static bool IsEmpty(this ForkyRef<string> strRef) => strRef.Target == null || strRef.Target.Value == null || strRef.Target.Value.Length == 0;
  }
}
