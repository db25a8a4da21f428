using System;
using BepInEx.Logging;
using HarmonyLib;
using LanleRel.ChestKit.Controls;
using LanleRel.ChestKit.Data;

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
            // The mod lists no chest keys that other players may write, so their updates are ignored.
            ChestWrite.Setup(harmony.Id, _ => true, Array.Empty<int>);
            ChestWrite.Patch(harmony);
        }
    }
}
