// Stand-in for the DryIoc package, which is not served here: only the members ElleZo calls.
using System;

namespace DryIoc
{
    public class ContainerException : InvalidOperationException
    {
        public ContainerException(string message) : base(message)
        {
        }
    }

    public sealed class ServiceInfo
    {
        public ServiceInfo(Type serviceType)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }

        public override string ToString() => ServiceType.FullName;
    }

    public sealed class ServiceRegistrationInfo
    {
        public ServiceRegistrationInfo(Type serviceType, Type implementationType, IReuse reuse)
        {
            ServiceType = serviceType;
            ImplementationType = implementationType;
            Reuse = reuse;
        }

        public Type ServiceType { get; }

        /// <summary>Null for delegate and instance registrations.</summary>
        public Type ImplementationType { get; }

        public IReuse Reuse { get; }

        public override string ToString() => ServiceType.FullName;
    }
}
