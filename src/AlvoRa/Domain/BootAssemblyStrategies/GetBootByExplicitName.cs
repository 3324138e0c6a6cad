/*
 * Selects the boot assembly as the first element whose name attribute equals the configured name,
 * compared case-sensitively. Elements that do not match are returned as the non-boot list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace AlvoRa.Domain.BootAssemblyStrategies
{
    public class GetBootByExplicitName : IGetBootAssemblyStrategy
    {
        private string _bootAssemblyName;

        public GetBootByExplicitName(string bootAssemblyName)
        {
            _bootAssemblyName = bootAssemblyName;
        }

        public void GetBootAssemblies(IEnumerable<XElement> allAssemblies, out XElement bootAssembly, out IEnumerable<XElement> nonBootAssemblies)
        {
            // True groups the elements whose name attribute matches the configured name; an
            // element with no name attribute falls into false.
            var elements = allAssemblies.GroupBy(e => e.Attributes().Where(a => a.Name == "name" && a.Value == this._bootAssemblyName).Count() > 0)
                                .ToDictionary(a => a.Key, a => a);

            if (!elements.ContainsKey(true))
            {
                Trace.TraceInformation("Missing boot");
                throw new ApplicationException("Boot assembly not found");
            }

            // Further elements with the same matching name stay in the true group, so they end up
            // in neither output.
            bootAssembly = elements[true].First();
            nonBootAssemblies = elements.ContainsKey(false) ? elements[false] : Enumerable.Empty<XElement>();
        }
    }
}
