// Stand-in for Prism's container adapter: hands every registration and resolution on to Unity.Container.
using System;
using System.Collections.Generic;
using Unity;
using Unity.Lifetime;

namespace Prism.Ioc
{
    /// <summary>
    /// IContainerExtension over a Unity container. Registering a second implementation of the same service keeps
    /// the earlier one under a name, so a single resolve gets the last one and IEnumerable&lt;T&gt; gets them all.
    /// </summary>
    public class UnityContainerExtension : IContainerExtension
    {
        private readonly Dictionary<Type, (Type To, bool Singleton)> _defaultMappings = new Dictionary<Type, (Type To, bool Singleton)>();
        private readonly object _lock = new object();

        public UnityContainerExtension()
            : this(new UnityContainer())
        {
        }

        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
            Instance.RegisterInstance(typeof(IContainerExtension), null, this, new ContainerControlledLifetimeManager());
            Instance.RegisterInstance(typeof(IContainerProvider), null, this, new ContainerControlledLifetimeManager());
            Instance.RegisterInstance(typeof(IContainerRegistry), null, this, new ContainerControlledLifetimeManager());
        }

        public IUnityContainer Instance { get; }

        public object Resolve(Type type)
        {
            return Instance.Resolve(type, null);
        }

        public object Resolve(Type type, string name)
        {
            return Instance.Resolve(type, name);
        }

        public bool IsRegistered(Type type, string name)
        {
            return Instance.IsRegistered(type, name);
        }

        public IContainerRegistry Register(Type from, Type to)
        {
            RegisterMapping(from, to, false);
            return this;
        }

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Instance.RegisterType(from, to, name, new TransientLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            RegisterMapping(from, to, true);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
        {
            Instance.RegisterFactory(type, null, (container, requested, name) => factoryMethod(this), new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Instance.RegisterInstance(type, null, instance, new ContainerControlledLifetimeManager());
            return this;
        }

        private void RegisterMapping(Type from, Type to, bool singleton)
        {
            lock (_lock)
            {
                if (from != to && _defaultMappings.TryGetValue(from, out (Type To, bool Singleton) previous) && previous.To != to)
                {
                    Instance.RegisterType(from, previous.To, previous.To.FullName, CreateLifetime(previous.Singleton));
                }

                if (from != to)
                {
                    _defaultMappings[from] = (to, singleton);
                }

                Instance.RegisterType(from, to, null, CreateLifetime(singleton));
            }
        }

        private static ITypeLifetimeManager CreateLifetime(bool singleton)
        {
            return singleton ? new ContainerControlledLifetimeManager() : new TransientLifetimeManager();
        }
    }
}
