/*
 * Hosts the runtime in a separate application domain. The constructor creates that domain once,
 * and Run creates an AppDomainRunner inside it through a proxy, handing it the runtime file's text
 * and directory. A wrapper returned by the runner stays in that domain and forwards Call by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using AlvoRa.Domain;
using NorreZo.Infrastructure;

namespace AlvoRa
{
    public class BootRunnerService
    {
        private readonly string _runtimeFilePath;
        private readonly AppDomain _appDomain;

        public BootRunnerService(string runtimeFile)
        {
            Trace.TraceInformation("BootRunnerService.ctor called");
            
			_runtimeFilePath = runtimeFile;

            var appDomainSetup = new AppDomainSetup();
            appDomainSetup.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // ApplicationBase matches the host's, so this assembly can be found in the new domain
            // for CreateInstanceAndUnwrap.
            _appDomain = AppDomain.CreateDomain("Runtime", null, appDomainSetup);
            CrossDomainTraceHelper.StartListening();


            Trace.TraceInformation("BootRunnerService.ctor done");
        }

        /// <summary>
        /// Boots the runtime file in the runtime domain; symbols are read from "&lt;name&gt;.pdb"
        /// files beside it.
        /// </summary>
        public RunnableObjectWrapper Run(BootOptions bootOptions)
        {
            Trace.TraceInformation("BootRunnerService.Run called: " + bootOptions);

            var runnerType = typeof(AppDomainRunner);
            // Each call creates a new runner in the same domain, so the runner's static fields and
            // already loaded assemblies carry over between calls.
            var runner = (AppDomainRunner) _appDomain.CreateInstanceAndUnwrap(runnerType.Assembly.FullName, runnerType.FullName);
            var content = File.ReadAllText(_runtimeFilePath);
            var pdbLocation = Path.GetDirectoryName(Path.GetFullPath(_runtimeFilePath));
            return runner.Run(bootOptions, content, pdbLocation);
        }
    }

    public class RunnableObjectWrapper : MarshalByRefObject
    {
        private object _obj;

        public RunnableObjectWrapper(object obj)
        {
            _obj = obj;
        }

        public object Call(string method)
        {
            // Finds a public method by name and invokes it with no arguments, so the method must
            // take no parameters.
            return _obj.GetType().GetMethod(method).Invoke(_obj, new object[] { });
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
