/*
 * Contracts for a brush tool: Outcome lists attempt results, ICoating a writable protected flag,
 * IBrushInventory resource counts, free slots, snapshot and restore, adding brushes and spending.
 */
namespace WaterproofBrushLogic {
    internal enum Outcome {
        Success, MissingResource, FullInventory, AlreadyProtected, NotOwner, Failed, Synchronizing,
        ResourceBusy
    }

    internal interface ICoating {
        bool CanWrite { get; }
        bool Protected { get; set; }
    }

    internal interface IBrushInventory {
        int Count(string resource);
        int FreeSlots { get; }
        object Capture();
        void Restore(object snapshot);
        bool AddBrush();
        void Spend(string resource, int amount);
    }
}
