/*
 * Contract that exposes only a read-only region name string to implementers.
 */
namespace ObteZo.ClientInfrastructure.Behaviour
{
    public interface IViewRegionRegistration
    {
        string RegionName { get; }
    }
}
