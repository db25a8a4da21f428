/*
 * Fixed integer priorities for the chest UI flaps: 10, 100 and 200.
 */
namespace LanleRel.ChestKit.Ui
{
    internal enum FlapPriority
    {
        TempestRite = 10,
        FuelChests = 100,
        ProcessChest = 200,
    }
}
