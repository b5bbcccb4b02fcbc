// Stand-in for Prism 4's modularity (not the real library): a module the bootstrapper initializes.
namespace Microsoft.Practices.Prism.Modularity
{
    public interface IModule
    {
        void Initialize();
    }
}
