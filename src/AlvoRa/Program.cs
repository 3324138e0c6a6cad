using System;
using System.Linq;
using AlvoRa.Domain;

namespace AlvoRa
{
    public static class Program
    {
        /// <summary>
        /// AlvoRa.exe &lt;runtime file&gt; [boot assembly name] [program arguments...]; a blank or
        /// missing name boots the assembly flagged boot="true".
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: AlvoRa.exe <runtime file> [boot assembly name] [program arguments...]");
                Environment.Exit(1);
            }

            var bootOptions = new BootOptions(null, args.Length > 1 ? args[1] : null, args.Skip(2).ToArray());
            new BootRunnerService(args[0]).Run(bootOptions);
        }
    }
}
