namespace ProxiStack
{
    /// <summary>
    /// Copies of this struct share the same Stacks array, so removals through one copy show in the
    /// storage.
    /// </summary>
    public struct StorageSource
    {
        public StorageType Type;
        public ItemStack[] Stacks;
        public TileEntity TileEntity;
        public Entity Entity;

        /// <summary>
        /// Mark the underlying storage modified after its item stacks change.
        /// Containers (TileEntity) and entity-backed bags (vehicles, drones)
        /// need different mechanisms.
        /// </summary>
        public void SetModified()
        {
            // When TileEntity is set, Entity is ignored. A workstation also gets its open output
            // view refreshed.
            if (TileEntity != null)
            {
                TileEntity.SetModified();
                if (TileEntity is TileEntityWorkstation ws)
                    ContainerHelper.RefreshOpenWorkstationOutputGrid(ws);
                return;
            }

            if (GameManager.Instance == null || GameManager.Instance.World == null)
                return;

            // Bag grids aren't tile entities: ItemStackGrid.Touch() marks the grid modified.
            if (Entity is EntityVehicle vehicle)
            {
                ContainerHelper.GetBagGrid(vehicle.bag)?.Touch();
            }
            else if (Entity is EntityDrone drone)
            {
                ContainerHelper.GetBagGrid(drone.bag)?.Touch();
            }
        }
    }
}
