/*
 * Contract for splitting the document's assembly elements into one boot element and the remaining
 * elements, both returned through out parameters.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace AlvoRa.Domain.BootAssemblyStrategies
{
    public interface IGetBootAssemblyStrategy
    {
        void GetBootAssemblies(IEnumerable<XElement> allAssemblies, out XElement bootAssembly, out IEnumerable<XElement> nonBootAssemblies);
    }
}
