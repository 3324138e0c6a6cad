/*
 * Selects the boot assembly as the first element whose boot attribute parses as true. Every
 * element outside the true group is returned as the non-boot list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;

namespace AlvoRa.Domain.BootAssemblyStrategies
{
    public class GetBootByBootAttributeStrategy : IGetBootAssemblyStrategy
    {
        public void GetBootAssemblies(IEnumerable<XElement> allAssemblies, out XElement bootAssembly, out IEnumerable<XElement> nonBootAssemblies)
        {
            // Elements without a boot attribute land in the false group. Boolean.Parse accepts
            // only true or false text, so a value like "1" throws FormatException.
            var elements = allAssemblies.GroupBy(e => e.Attributes().Where(a => a.Name == "boot" && Boolean.Parse(a.Value)).Count() > 0)
                .ToDictionary(a => a.Key, a => a);

            if (!elements.ContainsKey(true))
            {
                Trace.TraceInformation("Missing boot");
                throw new ApplicationException("Boot assembly not found");
            }

            bootAssembly = elements[true].First();
            // When every element is a boot element there is no false key, so an empty sequence is
            // returned.
            nonBootAssemblies = elements.ContainsKey(false) ? elements[false] : Enumerable.Empty<XElement>();
        }
    }
}
