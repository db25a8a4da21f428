using System;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>Fortune's Boon raising crafting luck by raising the inventory GUI's
    /// m_craftBonusChance while the boon is active, and putting the game's value
    /// back once it ends.
    /// Local because the roll is client-side, so this is nothing this mod has to
    /// keep a party agreeing on.</summary>
    internal static class FortuneLuck
    {
        private const string Feature = "Fortune's Boon luck";
        private static InventoryGui _gui;

        /// <summary>The chance this last wrote, so a value that has changed since is
        /// the game's own rather than ours.</summary>
        private static float _raised = -1f;

        /// <summary>The game's chance before raising, put back when the boon ends.</summary>
        private static float _base;

        /// <summary>What one chance raised by the setting comes to. The cap keeps an
        /// odd setting from producing a chance above one.</summary>
        internal static float Raised(float chance)
        {
            // A multiplier below 1 counts as 1, so the boon never lowers luck; e.g. 0.3 × 4 caps
            // at 1.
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
                // Checked before the null check, so a GUI that has gone away also forgets what was
                // raised.
                if (gui != _gui)
                {
                    _gui = gui;

                    // A new GUI knows nothing of what the old one looked like, so
                    // whatever was read before is from a scene that is gone.
                    _raised = -1f;
                }

                if (!gui)
                {
                    return;
                }

                if (Blessings.IsActive(WeatherKind.FortunesBoon))
                {
                    // Only a value that is no longer what was ours gets taken as a
                    // new base, so a per-frame raise on one already raised cannot
                    // compound.
                    if (_raised < 0f || !Mathf.Approximately(gui.m_craftBonusChance, _raised))
                    {
                        _base = gui.m_craftBonusChance;
                    }

                    // Worked out from the base every frame, never from the last raised value, so a
                    // change to the setting takes effect without compounding.
                    _raised = Raised(_base);
                    gui.m_craftBonusChance = _raised;
                }
                else
                {
                    Restore();
                }
            }
            catch (Exception ex)
            {
                PatchGuard.Fail(Feature, ex);
            }
        }

        internal static void ClearSession()
        {
            Restore();
            _gui = null;
        }

        private static void Restore()
        {
            // Nothing raised since the last restore, so there is nothing to put back.
            if (_raised < 0f)
            {
                return;
            }

            // Only a value still ours is put back; one that has changed since was
            // set by the game.
            if (_gui && Mathf.Approximately(_gui.m_craftBonusChance, _raised))
            {
                _gui.m_craftBonusChance = _base;
            }

            _raised = -1f;
        }
    }
}
