/*
 * Declares the contracts of a dependency injection container, with no implementation. It defines
 * delegates that build values, scopes and selections from a Request, option enums with fixed
 * numeric values, and interfaces for registering, resolving and scoping services. IContainer
 * gathers IRegistrator, IResolverContext and IResolver into one type. It adds factory lookup,
 * decorator and wrapper queries, cache clearing, and copying with new rules. A resolution context
 * exposes a singleton scope, a current scope and a scope context, and IScope stores items under
 * integer ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using ImTools;

namespace DryIoc
{
    /// <summary>
    /// Takes no arguments, so anything the created value needs must be captured by the delegate
    /// itself; IScope.GetOrAdd accepts one together with the integer id.
    /// </summary>
    public delegate Object CreateScopedValue();

    /// <summary>
    /// Receives the resolver context rather than a container, so a factory reaches scopes, parent
    /// and root through this single argument.
    /// </summary>
    public delegate Object FactoryDelegate(IResolverContext r);

    /// <summary>
    /// The factory method is chosen per Request, so the same selector can pick a different method
    /// for each resolution.
    /// </summary>
    public delegate FactoryMethod FactoryMethodSelector(Request request);

    /// <summary>
    /// Returns a function rather than a result, so selection happens in two stages: once per
    /// Request, then once per ParameterInfo through the returned function.
    /// </summary>
    public delegate Func<ParameterInfo, ParameterServiceInfo> ParameterSelector(Request request);

    public delegate IEnumerable<PropertyOrFieldServiceInfo> PropertiesAndFieldsSelector(Request request);

    /// <summary>
    /// Gets the scope being replaced and returns the one to use; IScopeContext.SetCurrent takes
    /// this handler and returns an IScope.
    /// </summary>
    public delegate IScope SetCurrentScopeHandler(IScope oldScope);

    /// <summary>
    /// Every member has an explicit number, so stored or compared values stay fixed even if members
    /// are reordered.
    /// </summary>
    public enum ErrorCheck
    {
        Unspecified = 0,
        InvalidCondition = 1,
        IsNull = 2,
        IsNotOfType = 3,
        TypeIsNotOfType = 4,
        OperationThrows = 5
    }

    public enum FactoryType
    {
        Service = 0,
        Decorator = 1,
        Wrapper = 2
    }

    /// <summary>
    /// AppendNotKeyed has the value zero, so it is what default(IfAlreadyRegistered) yields.
    /// </summary>
    public enum IfAlreadyRegistered
    {
        AppendNotKeyed = 0,
        Throw = 1,
        Keep = 2,
        Replace = 3,
        AppendNewImplementation = 4
    }

    /// <summary>
    /// Throw has the value zero, so it is what default(IfUnresolved) yields.
    /// </summary>
    public enum IfUnresolved
    {
        Throw = 0,
        ReturnDefault = 1,
        ReturnDefaultIfNotRegistered = 2
    }

    public enum RegistrySharing
    {
        Share = 0,
        CloneButKeepCache = 1,
        CloneAndDropCache = 2
    }

    /// <summary>
    /// Each member is a distinct power of two, so members combine with bitwise OR and are tested by
    /// masking; the smallest member is 2, so zero means no flag is set.
    /// </summary>
    [Flags]
    public enum RequestFlags
    {
        TracksTransientDisposable = 2,
        IsSingletonOrDependencyOfSingleton = 8,
        IsWrappedInFunc = 16,
        IsResolutionCall = 32,
        OpensResolutionScope = 64,
        StopRecursiveDependencyCheck = 128,
        IsGeneratedResolutionDependencyExpression = 256
    }

    public enum ResolveManyBehavior
    {
        AsLazyEnumerable = 0,
        AsFixedArray = 1
    }

    /// <summary>
    /// Generated factories are kept in an ImHashMap keyed by a pair of Type and Object;
    /// GetGeneratedFactory takes a flag, off by default, that asks for a default result instead of
    /// an error.
    /// </summary>
    public interface IConcreteFactoryGenerator
    {
        ImHashMap<KV<Type, Object>, ReflectionFactory> GeneratedFactories { get; }

        Factory GetGeneratedFactory(Request request, Boolean ifErrorReturnDefault = false);
    }

    /// <summary>
    /// One object serves both registration and resolution, and it is disposable through both
    /// IContainer and IResolverContext.
    /// </summary>
    public interface IContainer : IRegistrator, IResolverContext, IResolver, IDisposable
    {
        Rules Rules { get; }

        IScope OwnCurrentScope { get; }

        IContainer With(Rules rules, IScopeContext scopeContext, RegistrySharing registrySharing, IScope singletonScope);

        IContainer WithNoMoreRegistrationAllowed(Boolean ignoreInsteadOfThrow = false);

        Factory ResolveFactory(Request request);

        Factory GetServiceFactoryOrDefault(Request request);

        IEnumerable<KV<Object, Factory>> GetAllServiceFactories(Type serviceType, Boolean bothClosedAndOpenGenerics = false);

        Factory GetWrapperFactoryOrDefault(Type serviceType);

        Factory[] GetDecoratorFactoriesOrDefault(Type serviceType);

        Expression GetDecoratorExpressionOrDefault(Request request);

        Type GetWrappedType(Type serviceType, Type requiredServiceType);

        /// <summary>
        /// Both optional parameters have defaults: itemType is null and throwIfStateRequired is
        /// false.
        /// </summary>
        Expression GetConstantExpression(Object item, Type itemType = null, Boolean throwIfStateRequired = false);

        /// <summary>
        /// factoryType is nullable, so a call can leave the factory kind unspecified.
        /// </summary>
        Boolean ClearCache(Type serviceType, FactoryType? factoryType, Object serviceKey);
    }

    public interface IConvertibleToExpression
    {
        Expression ToExpression(Func<Object, Expression> fallbackConverter);
    }

    public interface IRegistrator
    {
        IEnumerable<ServiceRegistrationInfo> GetServiceRegistrations();

        void Register(Factory factory, Type serviceType, Object serviceKey, IfAlreadyRegistered? ifAlreadyRegistered, Boolean isStaticallyChecked);

        Boolean IsRegistered(Type serviceType, Object serviceKey, FactoryType factoryType, Func<Factory, Boolean> condition);

        void Unregister(Type serviceType, Object serviceKey, FactoryType factoryType, Func<Factory, Boolean> condition);
    }

    public interface IResolver
    {
        Object Resolve(Type serviceType, IfUnresolved ifUnresolved);

        Object Resolve(Type serviceType, Object serviceKey, IfUnresolved ifUnresolved, Type requiredServiceType, Request preResolveParent, Object[] args);

        IEnumerable<Object> ResolveMany(Type serviceType, Object serviceKey, Type requiredServiceType, Request preResolveParent, Object[] args);
    }

    public interface IResolverContext : IResolver, IDisposable
    {
        Boolean IsDisposed { get; }

        IResolverContext Parent { get; }

        IResolverContext Root { get; }

        IScope SingletonScope { get; }

        IScopeContext ScopeContext { get; }

        IScope CurrentScope { get; }

        IResolverContext WithCurrentScope(IScope scope);

        void UseInstance(Type serviceType, Object instance, IfAlreadyRegistered IfAlreadyRegistered, Boolean preventDisposal, Boolean weaklyReferenced, Object serviceKey);

        void InjectPropertiesAndFields(Object instance, String[] propertyAndFieldNames);
    }

    /// <summary>
    /// Extends IConvertibleToExpression, so a reuse can turn itself into an expression; Apply takes
    /// the Request and the expression that creates the service, and returns an expression in its
    /// place.
    /// </summary>
    public interface IReuse : IConvertibleToExpression
    {
        Int32 Lifespan { get; }

        Object Name { get; }

        Boolean CanApply(Request request);

        Expression Apply(Request request, Expression serviceFactoryExpr);
    }

    /// <summary>
    /// Items are addressed by an Int32 id in TryGet, GetOrAdd and SetOrAdd; GetOrAdd and
    /// TrackDisposable take a disposal order that defaults to 0.
    /// </summary>
    public interface IScope : IEnumerable<IScope>, IEnumerable, IDisposable
    {
        IScope Parent { get; }

        Object Name { get; }

        Boolean IsDisposed { get; }

        Boolean TryGet(out Object item, Int32 id);

        Object GetOrAdd(Int32 id, CreateScopedValue createValue, Int32 disposalOrder = 0);

        Object TrackDisposable(Object item, Int32 disposalOrder = 0);

        void SetOrAdd(Int32 id, Object item);

        IScope Clone();
    }

    public interface IScopeContext : IDisposable
    {
        IScope GetCurrentOrDefault();

        IScope SetCurrent(SetCurrentScopeHandler setCurrentScope);
    }

    public interface IScopeName
    {
        Boolean Match(Object scopeName);
    }

    /// <summary>
    /// Create takes a type and details and returns a new IServiceInfo, so callers can derive an
    /// info with a different service type.
    /// </summary>
    public interface IServiceInfo
    {
        Type ServiceType { get; }

        ServiceDetails Details { get; }

        IServiceInfo Create(Type serviceType, ServiceDetails details);
    }
}
