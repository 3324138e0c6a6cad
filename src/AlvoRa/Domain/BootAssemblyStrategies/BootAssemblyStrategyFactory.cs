/*
 * Picks the boot-selection strategy: a null, empty or whitespace name selects by the boot
 * attribute, and any other name selects by exact match of the name attribute.
 */
namespace AlvoRa.Domain.BootAssemblyStrategies
{
    public class BootAssemblyStrategyFactory
    {
        private string _bootAssemblyName;
        public BootAssemblyStrategyFactory(string bootAssemblyName)
        {
            _bootAssemblyName = bootAssemblyName;
        }

        public IGetBootAssemblyStrategy CreateGetBootStrategy()
        {
            if(string.IsNullOrWhiteSpace(_bootAssemblyName))
                return new GetBootByBootAttributeStrategy();
            
            return new GetBootByExplicitName(_bootAssemblyName);
        }
    }
}
