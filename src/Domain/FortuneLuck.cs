using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>Fortune's Boon: raises InventoryGui.m_craftBonusChance while the boon is active and puts the saved base back afterwards. A value that no longer
/// matches the raised one is taken as a fresh base; a new InventoryGui instance resets the tracking.</summary>
internal static class FortuneLuck
{
    private const string Feature = "Fortune's Boon luck";
    private static InventoryGui _gui;
    private static float _raised = -1f;
    private static float _base;

    /// <summary>The raised chance: the luck multiplier (at least 1) applied, capped at 1.</summary>
    internal static float Raised(float chance)
    {
        // 0.2 with a multiplier of 2 gives 0.4, and 0.6 gives 1. A multiplier below 1 counts as 1.
        return Mathf.Min(1f, chance * Mathf.Max(1f, PluginConfig.LuckMultiplier.Value));
    }

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui != _gui)
            {
                _gui = gui;
                // Tracking for the old instance is dropped without restoring it.
                _raised = -1f;
            }

            if (!gui)
            {
                return;
            }

            if (Blessings.IsActive(WeatherKind.FortunesBoon))
            {
                // Keeping the base while the value still equals the raised one stops the raise
                // from compounding: a base of 0.2 stays 0.2 instead of becoming 0.4, then 0.8.
                if (_raised < 0f || !Mathf.Approximately(gui.m_craftBonusChance, _raised))
                {
                    _base = gui.m_craftBonusChance;
                }

                _raised = Raised(_base);
                gui.m_craftBonusChance = _raised;
            }
            else
            {
                Restore();
            }
        }
        catch (System.Exception ex)
        {
            PatchGuard.Fail(Feature, ex);
        }
    }

    internal static void ClearSession()
    {
        // Restores on the tracked instance before forgetting it.
        Restore();
        _gui = null;
    }

    /// <summary>Puts the base back once - a no-op while untracked, and skipped when the value was already replaced since it was raised.</summary>
    private static void Restore()
    {
        if (_raised < 0f)
        {
            return;
        }

        // A value changed by something else since the raise is left alone.
        if (_gui && Mathf.Approximately(_gui.m_craftBonusChance, _raised))
        {
            _gui.m_craftBonusChance = _base;
        }

        _raised = -1f;
    }
}
