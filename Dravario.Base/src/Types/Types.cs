/*
 * Holds a uint-averaging extension for lists and an immutable record of a name, a type and a size.
 */
namespace Dravario.Base.Types
{
    // Extension methods related to List<>
    public static class List
    {
        public static double Average(this IList<uint> source)
        {
            // Summing into long keeps a sum of uint values from wrapping at 32 bits.
            long sum = 0;
            for (int i = 0; i < source.Count; i++)
            {
                sum += source[i];
            }
            // An empty list gives 0.0 / 0, which is NaN.
            return Convert.ToDouble(sum) / source.Count;
        }
    }

    public class NameType
    {
        public string Name { get; private set; }
        public Type Type { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public NameType(string name, Type type, int width = 0, int height = 0)
        {
            Name = name;
            Type = type;
            Width = width;
            Height = height;
        }
    }
}
