/*
 * Five named kinds with explicit values from zero to four.
 */
namespace ProxiStack
{
    public enum StorageType
    {
        Drone = 0,
        DewCollector = 1,
        Workstation = 2,
        Container = 3,
        Vehicle = 4,
    }
}
