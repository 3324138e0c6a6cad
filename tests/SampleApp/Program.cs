using System;
using SampleLib;

namespace SampleApp
{
    public static class RuntimeInfo
    {
        public static Version RuntimeVersion;
    }

    public class Greeter
    {
        public string Greet()
        {
            return Program.Describe(new[] { "runtime", "type" });
        }
    }

    public static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(Describe(args));
        }

        public static string Describe(string[] args)
        {
            return string.Format("args={0} version={1} domain={2} total length={3}",
                                 string.Join(",", args), RuntimeInfo.RuntimeVersion, AppDomain.CurrentDomain.FriendlyName, Lengths.Total(args));
        }
    }
}
