// Stand-in for Prism's ContainerLocator: the application's container, set once at start.
using System;

namespace Prism.Ioc
{
    public static class ContainerLocator
    {
        private static Func<IContainerExtension> _factory;
        private static IContainerExtension _current;

        /// <summary>
        /// The container of the running application, or null before one is set.
        /// </summary>
        public static IContainerExtension Current => _current ??= _factory?.Invoke();

        public static void SetContainerExtension(Func<IContainerExtension> factory)
        {
            _current = null;
            _factory = factory;
        }
    }
}
