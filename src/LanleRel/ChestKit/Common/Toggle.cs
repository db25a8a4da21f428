/*
 * On/off setting whose default value, 0, is Off.
 */
namespace LanleRel.ChestKit.Common
{
    internal enum Toggle
    {
        On = 1,
        Off = 0
    }
}
