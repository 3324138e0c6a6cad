/*
 * Loads assemblies that are stored as Base64 text inside an XML runtime document into the current
 * application domain, then starts one of them. Load and Run both parse the document and use the
 * root element's children as the assembly list. Both also install an AssemblyResolve handler that
 * answers later requests from that list or from DLLs in the working directory. Run picks the boot
 * assembly through an IGetBootAssemblyStrategy and preloads the rest. It then stamps a RuntimeInfo
 * version field, and finally either creates the requested runtime type or calls the entry point.
 * Deriving from MarshalByRefObject lets a caller in another domain drive this class through a
 * proxy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AlvoRa.Domain;
using AlvoRa.Domain.BootAssemblyStrategies;

namespace AlvoRa
{
    public class AppDomainRunner : MarshalByRefObject
    {
        /// <summary>
        /// Raw bytes of every assembly loaded through LoadAssembly, keyed by its name attribute; a
        /// later load of the same name overwrites the entry. Being static, it is shared by all
        /// runners in one domain.
        /// </summary>
        public static Dictionary<string, byte[]> LoadedAssemblies = new Dictionary<string, byte[]>();
        /// <summary>
        /// These are set from the arguments of Load and Run and kept for the domain's lifetime;
        /// RuntimeType is set only by Run.
        /// </summary>
        public static string RuntimeContent;
        public static string PdbLocation;
        public static string RuntimeType;

        /// <summary>
        /// Installs the resolver and loads only the element whose name attribute equals
        /// mainAssembly, then sets its RuntimeInfo version; unlike Run, it starts nothing and
        /// preloads no other assembly.
        /// </summary>
        public void Load(string runtimeContent, string pdbLocation, string mainAssembly)
        {
            RuntimeContent = runtimeContent;
            PdbLocation = pdbLocation;

            Trace.TraceInformation("AppDomainRunner.Run started");

            var document = XDocument.Parse(runtimeContent);
            Trace.TraceInformation("content parsed");

            var files = document.Elements().First();

            AppDomain.CurrentDomain.AssemblyResolve += (_, requestedAssembly) =>
            {
                var assemblyName = new AssemblyName(requestedAssembly.Name);

                var assembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == assemblyName.Name).FirstOrDefault();
                if (assembly == null)
                {
                    var elem = files.Elements().Where(e => e.Attributes().Where(a => a.Name == "name" && a.Value == assemblyName.Name).Count() > 0).FirstOrDefault();
                    if (elem != null)
                    {
                        assembly = LoadAssembly(elem, pdbLocation);
                    }
                }
                if (assembly == null)
                {
                    var filename = Path.Combine(Environment.CurrentDirectory, assemblyName.Name + ".dll");
                    if (File.Exists(filename))
                    {
                        assembly = AppDomain.CurrentDomain.Load(File.ReadAllBytes(filename));
                    }
                }

                Trace.TraceInformation(string.Format("AssemblyResolve: {0} required by {1}: {2} ...", requestedAssembly.Name, requestedAssembly.RequestingAssembly, assembly));
                return assembly;
            };


            // Splits the elements into a true group (name attribute equals mainAssembly) and a
            // false group. With no match there is no true key, so the next check throws; with
            // several matches, only the first is loaded.
            var elements = files.Elements()
                                .GroupBy(e => e.Attributes().Where(a => a.Name == "name" && a.Value == mainAssembly).Count() > 0)
                                .ToDictionary(a => a.Key, a => a);

            if (!elements.ContainsKey(true))
            {
                Trace.TraceInformation("Missing boot");
                throw new ApplicationException("Boot assembly not found");
            }

            var runnerAssembly = LoadAssembly(elements[true].First(), pdbLocation);

            // The optional type is looked up as "<simple name>.RuntimeInfo". Its static
            // RuntimeVersion field receives the root's version attribute, so version="1.2.3"
            // becomes new Version(1, 2, 3).
            var runtimeInfo = runnerAssembly.GetType(runnerAssembly.GetName().Name + ".RuntimeInfo");
            if (runtimeInfo != null)
            {
                var runtimeVersion = runtimeInfo.GetField("RuntimeVersion");
                var version = files.Attribute("version").Value;
                runtimeVersion.SetValue(null, new Version(version));
            }
        }

        /// <summary>
        /// Chooses the boot-selection strategy from BootAssemblyName and delegates: a blank name
        /// means selection by the boot attribute, any other name means selection by explicit name.
        /// </summary>
        public RunnableObjectWrapper Run(BootOptions bootOptions, string runtimeContent, string pdbLocation)
        {
            var strategyFactory = new BootAssemblyStrategyFactory(bootOptions.BootAssemblyName);
            var getBootAssemblyStrategy = strategyFactory.CreateGetBootStrategy();
            return Run(getBootAssemblyStrategy, runtimeContent, pdbLocation, bootOptions);
        }

        private RunnableObjectWrapper Run(IGetBootAssemblyStrategy getBootAssembly, string runtimeContent, string pdbLocation, BootOptions bootOptions)
        {
            RuntimeContent = runtimeContent;
            PdbLocation = pdbLocation;
            RuntimeType = bootOptions.RuntimeType;

            Trace.TraceInformation("AppDomainRunner.Run started");

            var document = XDocument.Parse(runtimeContent);
            Trace.TraceInformation("content parsed");

            var files = document.Elements().First();

            // Same resolver as in Load; it captures this call's files and pdbLocation, so it
            // answers from this document.
            AppDomain.CurrentDomain.AssemblyResolve += (_, requestedAssembly) =>
                {
                    var assemblyName = new AssemblyName(requestedAssembly.Name);

                    var assembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == assemblyName.Name).FirstOrDefault();
                    if (assembly == null)
                    {
                        var elem = files.Elements().Where(e => e.Attributes().Where(a => a.Name == "name" && a.Value == assemblyName.Name).Count() > 0).FirstOrDefault();
                        if (elem != null)
                        {
                            assembly = LoadAssembly(elem, pdbLocation);
                        }
                    }
                    if (assembly == null)
                    {
                        var filename = Path.Combine(Environment.CurrentDirectory, assemblyName.Name + ".dll");
                        if (File.Exists(filename))
                        {
                            assembly = AppDomain.CurrentDomain.Load(File.ReadAllBytes(filename));
                        }
                    }

                    Trace.TraceInformation(string.Format("AssemblyResolve: {0} required by {1}: {2} ...", requestedAssembly.Name, requestedAssembly.RequestingAssembly, assembly));
                    return assembly;
                };

            XElement bootAssembly;
            IEnumerable<XElement> nonBootAssemblies;
            // Throws ApplicationException when the strategy finds no boot element, before anything
            // from the document is loaded.
            getBootAssembly.GetBootAssemblies(files.Elements(), out bootAssembly, out nonBootAssemblies);

            var runnerAssembly = LoadAssembly(bootAssembly, pdbLocation);

            // Each remaining assembly not yet present by simple name is loaded, and GetTypes
            // forces all its types to load, so their dependencies go through the resolver now
            // rather than on first use.
            foreach (var asmXElement in nonBootAssemblies)
            {
                if(AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == (string)asmXElement.Attribute("name")).FirstOrDefault() == null)
                    LoadAssembly(asmXElement, pdbLocation).GetTypes();
            }

            var runtimeInfo = runnerAssembly.GetType(runnerAssembly.GetName().Name + ".RuntimeInfo");
            if (runtimeInfo != null)
            {
                var runtimeVersion = runtimeInfo.GetField("RuntimeVersion");
                var version = files.Attribute("version").Value;
                runtimeVersion.SetValue(null, new Version(version));
            }


            // With a runtime type, the entry point is never called. The type is created with its
            // public parameterless constructor and returned wrapped, so the caller can invoke its
            // methods across the domain boundary.
            if (bootOptions.RuntimeType != null)
            {
                var runtimeType = runnerAssembly.GetType(bootOptions.RuntimeType);
                if (runtimeType == null)
                {
                    throw new ApplicationException("Can't find required type: " + bootOptions.RuntimeType);
                }

                var runtimeInstance = Activator.CreateInstance(runtimeType);

                return new RunnableObjectWrapper(runtimeInstance);
            }

            // Without a runtime type, the boot assembly must have an entry point. One that takes
            // parameters receives ProgramArguments as its single argument. The call blocks until
            // the entry point returns, after which null is returned.
            if (runnerAssembly.EntryPoint.GetParameters().Count() > 0)
            {
                Trace.TraceInformation("Invoke with runtime content");
                runnerAssembly.EntryPoint.Invoke(null, new object[] { bootOptions.ProgramArguments });
            }
            else
            {
                Trace.TraceInformation("Invoke without runtime content");
                runnerAssembly.EntryPoint.Invoke(null, new object[] { });
            }

            return null;
        }


        /// <summary>
        /// Decodes the element's Base64 text into an image and loads it, with symbols from
        /// &lt;pdbLocation&gt;/&lt;name&gt;.pdb when that file exists. An element without a name
        /// attribute makes First throw.
        /// </summary>
        static Assembly LoadAssembly(XElement asmXElement, string pdbLocation)
        {
            var name = asmXElement.Attributes("name").First().Value;
            var pdbFilename = Path.Combine(pdbLocation, name + ".pdb");
            var bytes = Convert.FromBase64String(asmXElement.Value);

            Assembly asm;
            if (File.Exists(pdbFilename))
            {
                asm = AppDomain.CurrentDomain.Load(bytes, File.ReadAllBytes(pdbFilename));
            }
            else
            {
                asm = AppDomain.CurrentDomain.Load(bytes);    
            }

            LoadedAssemblies[name] = bytes;
            return asm;
        }

        /// <summary>
        /// A null lease keeps the remoted object alive until its domain unloads instead of letting
        /// it expire after the default lease time.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
