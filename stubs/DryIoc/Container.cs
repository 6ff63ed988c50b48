// Stand-in for the DryIoc package, which is not served here: only the members ElleZo calls.
// Services are made from their public constructors; a parameter may also be Func<T>, Func<TArg, T>
// (TArg handed to T's constructor) or Lazy<T> of anything the container can make.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DryIoc
{
    public sealed class Container : IResolverContext
    {
        private static readonly IReadOnlyDictionary<Type, object> NoArguments = new Dictionary<Type, object>();

        private readonly ConcurrentDictionary<Type, Registration> registrations = new ConcurrentDictionary<Type, Registration>();
        private readonly object singletonLock = new object();

        public void Register<TService, TImplementation>(IReuse reuse = null, Setup setup = null)
            where TImplementation : TService
        {
            // Registering a service type again replaces its earlier registration in this stub,
            // whereas DryIoc by default keeps both and then throws on resolve because the type has
            // no single default registration.
            registrations[typeof(TService)] = new Registration(typeof(TImplementation), null, Type.EmptyTypes, reuse, setup);
        }

        public void Register<TService>(IReuse reuse = null, Setup setup = null) => Register<TService, TService>(reuse, setup);

        public void RegisterDelegate<TService>(Func<TService> factory, IReuse reuse = null)
        {
            registrations[typeof(TService)] = new Registration(null, () => factory(), Type.EmptyTypes, reuse, null);
        }

        public void RegisterDelegate<TService>(Func<IResolverContext, TService> factory, IReuse reuse = null)
        {
            registrations[typeof(TService)] = new Registration(null, () => factory(this), Type.EmptyTypes, reuse, null);
        }

        public void RegisterDelegate<TDependency, TService>(Func<TDependency, TService> factory, IReuse reuse = null)
        {
            registrations[typeof(TService)] = new Registration(null, () => factory(Resolve<TDependency>()), new[] { typeof(TDependency) }, reuse, null);
        }

        public T Resolve<T>() => (T)Resolve(typeof(T), NoArguments, new List<Type>());

        public void Use<T>(T instance)
        {
            registrations[typeof(T)] = new Registration(null, null, Type.EmptyTypes, Reuse.Singleton, null) { Instance = instance, HasInstance = true };
        }

        public IEnumerable<ServiceRegistrationInfo> GetServiceRegistrations() =>
            registrations.Select(x => new ServiceRegistrationInfo(x.Key, x.Value.ImplementationType, x.Value.Reuse)).ToList();

        /// <summary>
        /// Checks, without making anything, that every registered service and all it depends on can be made.
        /// </summary>
        public IEnumerable<KeyValuePair<ServiceInfo, ContainerException>> Validate()
        {
            var errors = new List<KeyValuePair<ServiceInfo, ContainerException>>();
            foreach (var serviceType in registrations.Keys)
            {
                try
                {
                    Check(serviceType, Type.EmptyTypes, new List<Type>());
                }
                catch (ContainerException exception)
                {
                    errors.Add(new KeyValuePair<ServiceInfo, ContainerException>(new ServiceInfo(serviceType), exception));
                }
            }

            return errors;
        }

        private object Resolve(Type serviceType, IReadOnlyDictionary<Type, object> arguments, List<Type> path)
        {
            if (registrations.TryGetValue(serviceType, out var registration))
            {
                if (registration.Reuse != Reuse.Singleton)
                {
                    return Create(serviceType, registration, arguments, path);
                }

                lock (singletonLock)
                {
                    if (!registration.HasInstance)
                    {
                        registration.Instance = Create(serviceType, registration, arguments, path);
                        registration.HasInstance = true;
                    }

                    return registration.Instance;
                }
            }

            var wrapper = GetWrapper(serviceType);
            if (wrapper != null)
            {
                return GetType().GetMethod(wrapper, BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(serviceType.GetGenericArguments()).Invoke(this, null);
            }

            throw new ContainerException($"Unable to resolve {serviceType}: it is not registered");
        }

        private object Create(Type serviceType, Registration registration, IReadOnlyDictionary<Type, object> arguments, List<Type> path)
        {
            if (registration.Factory != null)
            {
                return registration.Factory();
            }

            if (path.Contains(serviceType))
            {
                throw new ContainerException($"Recursive dependency: {string.Join(" -> ", path.Append(serviceType))}");
            }

            CheckDisposableTransient(serviceType, registration);
            var constructor = SelectConstructor(registration.ImplementationType, arguments.Keys.ToArray(), path);

            path.Add(serviceType);
            try
            {
                var parameters = constructor.GetParameters()
                    .Select(x => arguments.TryGetValue(x.ParameterType, out var argument) ? argument : TakesDefault(x) ? x.DefaultValue : Resolve(x.ParameterType, NoArguments, path))
                    .ToArray();
                return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, parameters, null);
            }
            finally
            {
                path.RemoveAt(path.Count - 1);
            }
        }

        private void Check(Type serviceType, Type[] argumentTypes, List<Type> path)
        {
            if (path.Contains(serviceType))
            {
                // Reached again past a Func or Lazy, which makes it later: no recursion at resolve time.
                if (path.Skip(path.IndexOf(serviceType)).Any(x => GetWrapper(x) != null)) return;
                throw new ContainerException($"Recursive dependency: {string.Join(" -> ", path.Append(serviceType))}");
            }

            if (registrations.TryGetValue(serviceType, out var registration))
            {
                path.Add(serviceType);
                try
                {
                    if (registration.ImplementationType == null)
                    {
                        foreach (var dependencyType in registration.DependencyTypes)
                            Check(dependencyType, Type.EmptyTypes, path);
                        return;
                    }

                    CheckDisposableTransient(serviceType, registration);
                    var constructor = SelectConstructor(registration.ImplementationType, argumentTypes, path);
                    foreach (var parameter in constructor.GetParameters().Where(x => !argumentTypes.Contains(x.ParameterType) && !TakesDefault(x)))
                        Check(parameter.ParameterType, Type.EmptyTypes, path);
                    return;
                }
                finally
                {
                    path.RemoveAt(path.Count - 1);
                }
            }

            if (GetWrapper(serviceType) == null)
            {
                throw new ContainerException($"Unable to resolve {serviceType}: it is not registered" +
                                             (path.Count > 0 ? $" (needed by {string.Join(" -> ", path)})" : ""));
            }

            // Func and Lazy make their service later, so a service may take a Func or Lazy of one that needs it.
            var genericArguments = serviceType.GetGenericArguments();
            var wrappedType = genericArguments[^1];
            if (!path.Contains(wrappedType))
            {
                path.Add(serviceType);
                try { Check(wrappedType, genericArguments[..^1], path); }
                finally { path.RemoveAt(path.Count - 1); }
            }
        }

        /// <summary>
        /// With several public constructors this stub picks the one with the most parameters it can
        /// make, whereas DryIoc by default throws for a type with more than one public constructor
        /// unless a constructor selection rule is set.
        /// </summary>
        private ConstructorInfo SelectConstructor(Type implementationType, Type[] argumentTypes, List<Type> path)
        {
            var constructors = implementationType.GetConstructors();
            if (constructors.Length == 1)
            {
                return constructors[0];
            }

            // Of several public constructors, the one with the most parameters that can all be made.
            foreach (var constructor in constructors.OrderByDescending(x => x.GetParameters().Length))
            {
                try
                {
                    foreach (var parameter in constructor.GetParameters().Where(x => !argumentTypes.Contains(x.ParameterType) && !TakesDefault(x)))
                        Check(parameter.ParameterType, Type.EmptyTypes, path.ToList());
                    return constructor;
                }
                catch (ContainerException)
                {
                }
            }

            throw new ContainerException($"Unable to resolve {implementationType}: no public constructor whose parameters can all be resolved");
        }

        // As in DryIoc, an optional parameter of a type that is not registered takes its default value.
        private bool TakesDefault(ParameterInfo parameter) => parameter.IsOptional && !registrations.ContainsKey(parameter.ParameterType);

        private static void CheckDisposableTransient(Type serviceType, Registration registration)
        {
            if (registration.Reuse != Reuse.Singleton && !registration.Setup.AllowDisposableTransient &&
                (typeof(IDisposable).IsAssignableFrom(registration.ImplementationType) || typeof(IAsyncDisposable).IsAssignableFrom(registration.ImplementationType)))
            {
                throw new ContainerException($"Registered disposable transient {registration.ImplementationType} for {serviceType} without allowDisposableTransient");
            }
        }

        private static string GetWrapper(Type serviceType)
        {
            if (!serviceType.IsGenericType)
                return null;
            var definition = serviceType.GetGenericTypeDefinition();
            if (definition == typeof(Func<>))
                return nameof(MakeFunc);
            if (definition == typeof(Func<,>))
                return nameof(MakeFuncWithArgument);
            if (definition == typeof(Lazy<>))
                return nameof(MakeLazy);
            return null;
        }

        private Func<T> MakeFunc<T>() => () => Resolve<T>();

        private Func<TArgument, T> MakeFuncWithArgument<TArgument, T>() =>
            argument => (T)Resolve(typeof(T), new Dictionary<Type, object> { { typeof(TArgument), argument } }, new List<Type>());

        private Lazy<T> MakeLazy<T>() => new Lazy<T>(Resolve<T>);

        private sealed class Registration
        {
            public Registration(Type implementationType, Func<object> factory, Type[] dependencyTypes, IReuse reuse, Setup setup)
            {
                ImplementationType = implementationType;
                Factory = factory;
                DependencyTypes = dependencyTypes;
                Reuse = reuse ?? DryIoc.Reuse.Transient;
                Setup = setup ?? Setup.Default;
            }

            public Type ImplementationType { get; }
            public Func<object> Factory { get; }
            public Type[] DependencyTypes { get; }
            public IReuse Reuse { get; }
            public Setup Setup { get; }
            public object Instance { get; set; }
            public bool HasInstance { get; set; }
        }
    }
}
