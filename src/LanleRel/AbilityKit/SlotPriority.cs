namespace LanleRel.AbilityKit
{
    /// <summary>
    /// Order of the ability slots on the HUD, left to right: lower values come first.
    /// Slots that share a priority are ordered by their id.
    /// </summary>
    internal enum SlotPriority
    {
        /// <summary>
        /// Values are spaced apart so new slots can be put between existing ones.
        /// </summary>
        PingMarkPerception = 100,
        TempestRitePetPouch = 400,
        PingMarkFishsight = 800,
        TempestRiteDomainBorder = 850,
        TempestRiteRallyCall = 900,
        /// <summary>
        /// One above the rally call, so this slot sits directly after it.
        /// </summary>
        TempestRiteRallyRefuse = 901
    }
}
