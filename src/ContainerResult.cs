namespace ProxiStack
{
    /// <summary>
    /// A discovered container: its tile entity and storage feature.
    /// </summary>
    public struct ContainerResult
    {
        public TileEntityComposite TileEntity;
        public TEFeatureStorage Storage;

        public ContainerResult(TileEntityComposite tileEntity, TEFeatureStorage storage)
        {
            TileEntity = tileEntity;
            Storage = storage;
        }

        /// <summary>
        /// This is recomputed through ContainerHelper on every access rather than cached.
        /// </summary>
        public ItemStack[] Items => ContainerHelper.GetStorageItems(Storage);
    }
}
