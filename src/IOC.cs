/*
 * Keeps one process-wide instance per type. GetInstance creates it lazily through the public
 * parameterless constructor on first request, and Register overwrites whatever is stored. Entries
 * are keyed by the exact type argument, so a base type and a derived type are separate entries.
 */
using System;
using System.Collections.Concurrent;

namespace WelnoVik
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }
}

namespace IOC
{
    public static class Container
    {
        private static readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

        public static T GetInstance<T>() where T : class =>
            (T)_instances.GetOrAdd(typeof(T), t => Activator.CreateInstance(t));

        public static void Register<T>(T instance) where T : class =>
            _instances[typeof(T)] = instance;
    }
}
