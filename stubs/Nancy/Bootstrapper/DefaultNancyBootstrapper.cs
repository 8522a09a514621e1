// Stands in for Nancy (not served as a package): the bootstrapper that sets up the container, the pipelines,
// the modules and the status code handlers of a host.
namespace Nancy.Bootstrapper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Nancy.ErrorHandling;
    using Nancy.TinyIoc;

    /// <summary>
    /// Finds the modules and status code handlers in the loaded assemblies that reference Nancy; a subclass
    /// registers its own objects and hooks its pipelines.
    /// </summary>
    public class DefaultNancyBootstrapper
    {
        /// <summary>
        /// Registers what the modules' constructors take.
        /// </summary>
        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        /// <summary>
        /// Runs once after the container is set up; hooks the pipelines.
        /// </summary>
        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        internal Engine Initialise()
        {
            var container = new TinyIoCContainer();
            this.ConfigureApplicationContainer(container);

            var pipelines = new Pipelines();
            this.ApplicationStartup(container, pipelines);

            var types = DefaultNancyBootstrapper.GetCandidateTypes().Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters).ToList();
            var modules = types.Where(type => typeof(NancyModule).IsAssignableFrom(type));
            var statusCodeHandlers = types.Where(type => typeof(IStatusCodeHandler).IsAssignableFrom(type));
            return new Engine(container, pipelines, modules, statusCodeHandlers);
        }

        private static IEnumerable<Type> GetCandidateTypes()
        {
            var nancy = typeof(NancyModule).Assembly;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || (assembly == nancy) || !assembly.GetReferencedAssemblies().Any(name => name.Name == nancy.GetName().Name))
                {
                    continue;
                }

                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(type => type != null).ToArray();
                }

                foreach (var type in types)
                {
                    yield return type;
                }
            }
        }
    }
}
