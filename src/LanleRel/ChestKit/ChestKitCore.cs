using BepInEx.Logging;
using HarmonyLib;
using LanleRel.ChestKit.Controls;
using LanleRel.ChestKit.Data;
using LanleRel.TempestRite.Domain;

namespace LanleRel.ChestKit
{
    /// <summary>
    /// Sets up ChestKit for the mod that carries it: the log its parts write to, the rows it adds
    /// to the Controls menu and the chest writes between players. Called once from Awake.
    /// </summary>
    internal static class ChestKitCore
    {
        internal static ManualLogSource Logger { get; private set; }

        internal static void Initialize(ManualLogSource logger, Harmony harmony)
        {
            Logger = logger;
            ControlsMenu.Patch(harmony);
            // Other players may write the obliterator's switch, and nothing else.
            ChestWrite.Setup(harmony.Id, container => ObliteratorKeys.IsObliteratorHatch(container, out _), ObliteratorSwitch.WritableKeys);
            ChestWrite.Patch(harmony);
        }
    }
}
