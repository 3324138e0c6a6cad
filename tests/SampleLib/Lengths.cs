using System.Linq;

namespace SampleLib
{
    public static class Lengths
    {
        public static int Total(string[] values)
        {
            return values.Sum(v => v.Length);
        }
    }
}
