using Milerel.DataServices.Common.ServiceInfoDefinition;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Milerel.DataServices.Common.Helpers
{
    /// <summary>
    /// Gives the bin folder, the assemblies in it and the service definitions kept there
    /// </summary>
    public static class ReflectionHelper
    {
        private const string SERVICE_DEFINITIONS_FILE_NAME = "ServiceDefinitions.xml";

        private static readonly Lazy<List<Assembly>> businessAssemblies = new Lazy<List<Assembly>>(LoadBusinessAssemblies);
        private static readonly Lazy<ServiceInformation[]> services = new Lazy<ServiceInformation[]>(LoadServices);

        /// <summary>
        /// The bin folder of a web application, else the folder of the program
        /// </summary>
        public static string GetBinFolderPath()
        {
            string binFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");
            return Directory.Exists(binFolder) ? binFolder : AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// The assemblies of the bin folder, loaded once
        /// </summary>
        public static List<Assembly> BusinessAssemblyList
        {
            get { return businessAssemblies.Value; }
        }

        /// <summary>
        /// Service file name (eg customer.svc) to the namespace of the service
        /// </summary>
        public static Dictionary<string, string> ServiceNamespaces
        {
            get { return services.Value.ToDictionary(o => o.Name.ToLower(), o => o.Namespace); }
        }

        public static ServiceInformation ServiceInformation(string serviceNamespace)
        {
            return services.Value.First(o => o.Namespace == serviceNamespace);
        }

        private static List<Assembly> LoadBusinessAssemblies()
        {
            return Directory.GetFiles(GetBinFolderPath(), "*.dll")
                .Select(file => Assembly.Load(AssemblyName.GetAssemblyName(file)))
                .ToList();
        }

        private static ServiceInformation[] LoadServices()
        {
            var serializer = new XmlSerializer(typeof(ServiceInformation[]), new XmlRootAttribute("Services"));
            using (var reader = File.OpenRead(Path.Combine(GetBinFolderPath(), SERVICE_DEFINITIONS_FILE_NAME)))
            {
                return (ServiceInformation[])serializer.Deserialize(reader);
            }
        }
    }
}
