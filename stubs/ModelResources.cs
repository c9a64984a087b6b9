// Stand-in for the vendor's model resource library: finds the assembly that describes a device
// model. The sample model in DemoChassis/ is one such assembly.
namespace AlienLabs.AlienFX.ModelResources.Domain {
    using System;
    using System.IO;
    using System.Reflection;

    public static class ModelResourcesAssemblyRepository {
        /// <summary>
        /// Loads the assembly named after the model from the program's folder; null where there
        /// is none.
        /// </summary>
        public static Assembly GetModelResourceAssembly(string model) {
            string path = Path.Combine(AppContext.BaseDirectory, model + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
