using System;

namespace SampleNoArgsApp
{
    public static class RuntimeInfo
    {
        public static Version RuntimeVersion;
    }

    public static class Program
    {
        static void Main()
        {
            Console.WriteLine("no arguments, version=" + RuntimeInfo.RuntimeVersion);
        }
    }
}
