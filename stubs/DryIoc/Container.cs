// Stands in for DryIoc (not served as a package): the container, with only what the plug-ins call
// (Register, UseInstance, Resolve, Dispose). Services are made by constructor injection.
namespace DryIoc
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Registers services by type and makes them on resolve: a transient registration gives a new
    /// instance each time, a singleton one the same instance; the parameters of the implementation's
    /// public constructor (the one with the most parameters) are resolved from the container in turn.
    /// A later registration of a service replaces the earlier one.
    /// </summary>
    public class Container : IResolver, IDisposable
    {
        public void Register<TService, TImplementation>(IReuse reuse = null, Setup setup = null)
            where TImplementation : TService
        {
            lock (this._registrations)
            {
                this._registrations[typeof(TService)] = new Registration { ImplementationType = typeof(TImplementation), Reuse = reuse, Setup = setup };
            }
        }

        /// <summary>
        /// Registers an instance made elsewhere as the service; it is disposed with the container.
        /// </summary>
        public void UseInstance<TService>(TService instance)
        {
            lock (this._registrations)
            {
                this._registrations[typeof(TService)] = new Registration { ImplementationType = instance?.GetType(), Reuse = DryIoc.Reuse.Singleton, Instance = instance };
                this._disposables.Add(instance);
            }
        }

        public Object Resolve(Type serviceType, IfUnresolved ifUnresolved)
        {
            Registration registration;
            lock (this._registrations)
            {
                this._registrations.TryGetValue(serviceType, out registration);
            }

            if (registration == null)
            {
                if (ifUnresolved == IfUnresolved.Throw)
                {
                    throw new InvalidOperationException($"Unable to resolve {serviceType}: it is not registered");
                }

                return null;
            }

            if (registration.Reuse == null)
            {
                var instance = this.Create(registration.ImplementationType);
                if (registration.Setup?.TrackDisposableTransient == true)
                {
                    lock (this._registrations)
                    {
                        this._disposables.Add(instance);
                    }
                }

                return instance;
            }

            lock (registration)
            {
                if (registration.Instance == null)
                {
                    registration.Instance = this.Create(registration.ImplementationType);
                    lock (this._registrations)
                    {
                        this._disposables.Add(registration.Instance);
                    }
                }

                return registration.Instance;
            }
        }

        public Object Resolve(Type serviceType, Object serviceKey, IfUnresolved ifUnresolved, Type requiredServiceType, Request preResolveParent, Object[] args)
            => this.Resolve(requiredServiceType ?? serviceType, ifUnresolved);

        public IEnumerable<Object> ResolveMany(Type serviceType, Object serviceKey, Type requiredServiceType, Request preResolveParent, Object[] args)
        {
            var instance = this.Resolve(requiredServiceType ?? serviceType, IfUnresolved.ReturnDefault);
            return instance == null ? new Object[0] : new[] { instance };
        }

        /// <summary>
        /// Disposes the singletons and used instances it holds, and the transients it tracks, the last made first.
        /// </summary>
        public void Dispose()
        {
            Object[] disposables;
            lock (this._registrations)
            {
                disposables = this._disposables.ToArray();
                this._disposables.Clear();
                this._registrations.Clear();
            }

            foreach (var disposable in disposables.Reverse().OfType<IDisposable>())
            {
                disposable.Dispose();
            }
        }

        private Object Create(Type implementationType)
        {
            var constructor = implementationType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException($"Unable to resolve {implementationType}: it has no public constructor");
            var arguments = constructor.GetParameters().Select(p => this.Resolve(p.ParameterType, IfUnresolved.Throw)).ToArray();
            return constructor.Invoke(arguments);
        }

        private sealed class Registration
        {
            public Type ImplementationType;
            public IReuse Reuse;
            public Setup Setup;
            public Object Instance;
        }

        private readonly Dictionary<Type, Registration> _registrations = new Dictionary<Type, Registration>();
        private readonly List<Object> _disposables = new List<Object>();
    }

    /// <summary>
    /// Resolve by type argument, on any resolver.
    /// </summary>
    public static class Resolver
    {
        public static TService Resolve<TService>(this IResolver resolver, IfUnresolved ifUnresolved = IfUnresolved.Throw)
            => (TService)resolver.Resolve(typeof(TService), ifUnresolved);
    }
}
