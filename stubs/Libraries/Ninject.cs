// Stand-in for Ninject: a kernel that binds a service to a constant or a method and resolves it.
using System;
using System.Collections.Generic;

namespace Ninject
{
    public interface IKernel
    {
        IBindingToSyntax<T> Bind<T>();

        object Resolve(Type service);
    }

    public interface IBindingToSyntax<T>
    {
        void ToConstant(T value);

        void ToMethod(Func<IContext, T> method);
    }

    public interface IContext
    {
        IKernel Kernel { get; }
    }

    public class StandardKernel : IKernel, IContext
    {
        private readonly object _sync = new object();
        private readonly Dictionary<Type, Func<IContext, object>> _bindings = new Dictionary<Type, Func<IContext, object>>();

        public IKernel Kernel => this;

        public IBindingToSyntax<T> Bind<T>()
        {
            return new Binding<T>(this);
        }

        public object Resolve(Type service)
        {
            Func<IContext, object> factory;
            lock (_sync)
            {
                if (!_bindings.TryGetValue(service, out factory))
                {
                    // Here an unbound type throws InvalidOperationException. Ninject instead binds
                    // a concrete class to itself, and throws ActivationException for other unbound
                    // types.
                    throw new InvalidOperationException($"No binding is registered for {service.FullName}.");
                }
            }

            return factory(this);
        }

        private void Register(Type service, Func<IContext, object> factory)
        {
            lock (_sync)
            {
                // Here a second binding for a type replaces the first. Ninject keeps both, and Get
                // then throws ActivationException.
                _bindings[service] = factory;
            }
        }

        private sealed class Binding<T> : IBindingToSyntax<T>
        {
            private readonly StandardKernel _kernel;

            public Binding(StandardKernel kernel)
            {
                _kernel = kernel;
            }

            public void ToConstant(T value)
            {
                _kernel.Register(typeof(T), context => value);
            }

            public void ToMethod(Func<IContext, T> method)
            {
                _kernel.Register(typeof(T), context => method(context));
            }
        }
    }

    public static class ResolutionExtensions
    {
        public static T Get<T>(this IKernel kernel)
        {
            return (T)kernel.Resolve(typeof(T));
        }
    }
}
