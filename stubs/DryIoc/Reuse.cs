// Stand-in for the DryIoc package, which is not served here: only the members ElleZo calls.
namespace DryIoc
{
    /// <summary>How long a resolved instance lives.</summary>
    public interface IReuse
    {
    }

    public static class Reuse
    {
        /// <summary>A new instance on every resolve.</summary>
        public static readonly IReuse Transient = new ReuseKind();

        /// <summary>One instance for the life of the container.</summary>
        public static readonly IReuse Singleton = new ReuseKind();

        private sealed class ReuseKind : IReuse
        {
        }
    }

    public sealed class Setup
    {
        public static readonly Setup Default = new Setup(false);

        private Setup(bool allowDisposableTransient)
        {
            AllowDisposableTransient = allowDisposableTransient;
        }

        /// <summary>Without it a transient that is disposable fails to resolve, since nothing would dispose it.</summary>
        public bool AllowDisposableTransient { get; }

        public static Setup With(bool allowDisposableTransient = false) => new Setup(allowDisposableTransient);
    }
}
