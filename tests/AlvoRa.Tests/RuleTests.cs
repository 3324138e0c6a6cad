using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AlvoRa.Domain;
using AlvoRa.Domain.BootAssemblyStrategies;
using NorreZo.Infrastructure;
using Xunit;

namespace AlvoRa.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ChoosesBootAssemblyByFlagOrExactName()
        {
            var all = new[] { Entry("A", null), Entry("B", "true"), Entry("C", "false"), Entry("D", "True") };

            Assert.Equal(new[] { "B", "A", "C" }, Choose(null, all));
            Assert.Equal(new[] { "B", "A", "C" }, Choose("", all));
            Assert.Equal(new[] { "B", "A", "C" }, Choose(" ", all));
            Assert.Equal(new[] { "C", "A", "B", "D" }, Choose("C", all));

            Assert.Equal("Boot assembly not found", Assert.Throws<ApplicationException>(() => Choose("c", all)).Message);
            Assert.Equal("Boot assembly not found", Assert.Throws<ApplicationException>(() => Choose(null, Entry("A", "false"))).Message);
            Assert.Throws<FormatException>(() => Choose(null, Entry("A", "yes")));
        }

        [Fact]
        public void TraceAppendsToLogFileOnlyWhenItExists()
        {
            var logFile = Process.GetCurrentProcess().MainModule.FileName + ".log";
            var message = "traced " + Guid.NewGuid();
            CrossDomainTraceHelper.StartListening();

            Trace.TraceInformation(message);
            Assert.False(File.Exists(logFile));

            File.WriteAllText(logFile, "");
            try
            {
                Trace.TraceInformation(message);
                Assert.Matches(@"\[[^\]]+,PID:\d+,TID:\d+,TName:[^\]]*\]:" + message, File.ReadAllText(logFile));
            }
            finally
            {
                File.Delete(logFile);
            }
        }

        [Fact]
        public void RuntimeTypeJobRunsOnlyWithRuntimeType()
        {
            Assert.Equal(6, new BootOptions("Ns.Top", null, null).DoRuntimeTypeJob(type => type.Length));
            Assert.Equal(0, new BootOptions(null, null, null).DoRuntimeTypeJob(type => type.Length + 1));
            Assert.Equal(0, new BootOptions("", null, null).DoRuntimeTypeJob(type => type.Length + 1));
        }

        static XElement Entry(string name, string boot)
        {
            return new XElement("assembly", new XAttribute("name", name), boot == null ? null : new XAttribute("boot", boot));
        }

        static string[] Choose(string bootAssemblyName, params XElement[] all)
        {
            XElement bootAssembly;
            IEnumerable<XElement> nonBootAssemblies;
            new BootAssemblyStrategyFactory(bootAssemblyName).CreateGetBootStrategy().GetBootAssemblies(all, out bootAssembly, out nonBootAssemblies);
            return new[] { bootAssembly }.Concat(nonBootAssemblies).Select(e => (string) e.Attribute("name")).ToArray();
        }
    }
}
