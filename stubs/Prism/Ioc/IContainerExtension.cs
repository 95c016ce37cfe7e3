// Stand-in for Prism's container abstractions (Prism.Ioc): IContainerProvider, IContainerRegistry, IContainerExtension.
using System;

namespace Prism.Ioc
{
    /// <summary>
    /// Resolves services from the container.
    /// </summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);
    }

    /// <summary>
    /// Registers services in the container; registrations may follow resolutions (modules register late).
    /// </summary>
    public interface IContainerRegistry
    {
        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type from, Type to, string name);

        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);

        IContainerRegistry RegisterInstance(Type type, object instance);

        bool IsRegistered(Type type, string name);
    }

    /// <summary>
    /// A container that both registers and resolves.
    /// </summary>
    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }
}
