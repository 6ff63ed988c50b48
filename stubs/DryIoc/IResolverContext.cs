// Stand-in for the DryIoc package, which is not served here: only the members ElleZo calls.
namespace DryIoc
{
    public interface IResolverContext
    {
        /// <summary>Throws <see cref="ContainerException"/> when the service or one of its dependencies cannot be made.</summary>
        T Resolve<T>();

        /// <summary>Makes <paramref name="instance"/> the one resolved for <typeparamref name="T"/> from now on.</summary>
        void Use<T>(T instance);
    }
}
