/*
 * Carries the boot settings from the host into the runtime domain. As a MarshalByRefObject it is
 * passed by proxy, so each property read by the runner goes back to the domain that created it.
 */
using System;

namespace AlvoRa.Domain
{
    public class BootOptions : MarshalByRefObject
    {
        public BootOptions(string runtimeType, string bootAssemblyName, string[] programArguments)
        {
            ProgramArguments = programArguments;
            RuntimeType = runtimeType;
            BootAssemblyName = bootAssemblyName;
        }
        public string RuntimeType { get; private set; }

        public string BootAssemblyName { get; private set; }

        public string[] ProgramArguments { get; private set; }

        /// <summary>
        /// Runs job on RuntimeType only when it is neither null nor empty; otherwise it returns
        /// default(T), for example null for a string result or 0 for int.
        /// </summary>
        public T DoRuntimeTypeJob<T>(Func<string, T> job)
        {
            if (!string.IsNullOrEmpty(this.RuntimeType))
            {
                return job.Invoke(this.RuntimeType);
            }
            return default(T);
        }
        public override string ToString()
        {
            return "RuntimeType: " + this.RuntimeType + ", BootAssemblyName: " + this.BootAssemblyName;
        }
    }
}
