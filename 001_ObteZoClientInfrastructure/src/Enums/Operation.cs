/*
 * Two operation kinds, restore and save-to-disk, as plain enum values.
 */
namespace ObteZo.ClientInfrastructure.Enums
{
    public enum Operation
    {
        Restore,
        SaveToDisk
    }
}
