// Stands in for DryIoc (not served as a package): the reuse of a registration, as Register takes it.
namespace DryIoc
{
    using System;
    using System.Linq.Expressions;

    /// <summary>
    /// The reuses that the plug-ins register with; a registration without one is transient (a new
    /// instance for each resolve).
    /// </summary>
    public static class Reuse
    {
        /// <summary>
        /// One instance for the container's life, made at the first resolve and disposed with the container.
        /// </summary>
        public static readonly IReuse Singleton = new SingletonReuse();

        private sealed class SingletonReuse : IReuse
        {
            public Int32 Lifespan => 1000;

            public Object Name => null;

            public Boolean CanApply(Request request) => true;

            public Expression Apply(Request request, Expression serviceFactoryExpr) => serviceFactoryExpr;

            public Expression ToExpression(Func<Object, Expression> fallbackConverter) => Expression.Field(null, typeof(Reuse), nameof(Singleton));
        }
    }

    /// <summary>
    /// The setup of a registration: whether a disposable transient is allowed and disposed with the container.
    /// </summary>
    public class Setup
    {
        public Boolean AllowDisposableTransient { get; private set; }

        public Boolean TrackDisposableTransient { get; private set; }

        public static Setup With(Boolean allowDisposableTransient = false, Boolean trackDisposableTransient = false)
            => new Setup { AllowDisposableTransient = allowDisposableTransient, TrackDisposableTransient = trackDisposableTransient };
    }
}
