// Stands in for Nancy's TinyIoC container (Nancy is not served as a package): registered instances and
// constructor injection.
namespace Nancy.TinyIoc
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// Gives registered instances, and makes other classes with the public constructor of most parameters
    /// that it can fill.
    /// </summary>
    public sealed class TinyIoCContainer
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        /// <summary>
        /// Every request for <typeparamref name="TRegister"/> gets this one instance.
        /// </summary>
        public void Register<TRegister, TImplementation>(TImplementation instance)
            where TRegister : class
            where TImplementation : class, TRegister
        {
            this.instances[typeof(TRegister)] = instance;
        }

        internal object Resolve(Type type)
        {
            if (this.instances.TryGetValue(type, out var instance))
            {
                return instance;
            }

            if (type.IsAbstract || type.IsInterface || type.IsValueType || (type == typeof(string)))
            {
                throw new ResolutionException($"Cannot resolve {type.FullName}: nothing is registered for it");
            }

            foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                object[] arguments;
                try
                {
                    arguments = constructor.GetParameters().Select(parameter => this.Resolve(parameter.ParameterType)).ToArray();
                }
                catch (ResolutionException)
                {
                    continue;
                }

                try
                {
                    return constructor.Invoke(arguments);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }

            throw new ResolutionException($"Cannot resolve {type.FullName}: no public constructor whose parameters can be resolved");
        }

        /// <summary>
        /// A type that cannot be made (as against a constructor that throws).
        /// </summary>
        private class ResolutionException : InvalidOperationException
        {
            internal ResolutionException(string message) : base(message)
            {
            }
        }
    }
}
