using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Unity.Lifetime;

namespace BravaRex.Common
{
    /// <summary>
    /// The one container the whole process shares. Initialization fixtures register into it and
    /// every part resolves its services from it; a singleton is built on its first resolution.
    /// </summary>
    public static class IoC
    {
        private static readonly IUnityContainer container = new UnityContainer();

        public static void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            container.RegisterType<TFrom, TTo>(new ContainerControlledLifetimeManager());
        }

        public static void RegisterSingleton<TFrom, TTo>(string name) where TTo : TFrom
        {
            container.RegisterType<TFrom, TTo>(name, new ContainerControlledLifetimeManager());
        }

        public static void RegisterSingleton(Type from, Type to)
        {
            container.RegisterType(from, to, new ContainerControlledLifetimeManager());
        }

        public static void RegisterType<TFrom, TTo>() where TTo : TFrom
        {
            container.RegisterType<TFrom, TTo>();
        }

        public static void RegisterInstance<T>(T instance)
        {
            container.RegisterInstance<T>(instance);
        }

        public static void RegisterInstance<T>(string name, T instance)
        {
            container.RegisterInstance<T>(name, instance);
        }

        public static void RegisterInstance(Type type, object instance)
        {
            container.RegisterInstance(type, instance);
        }

        public static bool IsRegistered<T>()
        {
            return container.IsRegistered<T>();
        }

        public static T Resolve<T>()
        {
            return container.Resolve<T>();
        }

        public static T Resolve<T>(string name)
        {
            return container.Resolve<T>(name);
        }

        /// <summary>
        /// Every named registration of T that can be built; empty rather than throwing when
        /// there is none or one fails to build.
        /// </summary>
        public static IEnumerable<T> TryResolveAll<T>()
        {
            try
            {
                return container.ResolveAll<T>().ToList();
            }
            catch (ResolutionFailedException ex)
            {
                Log.LogError(ex, "Failed to resolve all registrations of " + typeof(T).Name);
                return Enumerable.Empty<T>();
            }
        }
    }
}
