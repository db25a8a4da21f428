using System;
using System.Globalization;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>The beam over where Grave-Bind stood the player up. The bone pile on
    /// the ground stays the authoritative marker — this one is additive, shown always
    /// rather than only once the pile is on screen, which is the whole point of it.</summary>
    internal static class GraveBeacon
    {
        private const string Feature = "Grave-Bind beam";

        // Kept in the player's custom data, so the beam survives a logout.
        private const string SaveKey = "TempestRite_GraveBeam";
        private const float Height = 600f;
        private const float Width = 1.6f;
        private const float CheckInterval = 2f;
        private const float CheckRange = 50f;
        /// <summary>
        /// Two missed checks in a row, about four seconds apart, before the grave is taken as gone,
        /// so a single miss during loading does not clear it.
        /// </summary>
        private const int GoneChecks = 2;

        private static readonly Color Core = new Color(0.85f, 0.97f, 1f);
        private static readonly Color Halo = new Color(0.4f, 0.75f, 1f);

        private static LightBeam _beam;
        private static ZDOID _grave = ZDOID.None;
        private static Vector3 _at;
        private static bool _grounded;

        /// <summary>How far down to look for ground below the recorded point.</summary>
        private const float GroundSearch = 20f;
        /// <summary>
        /// Sunk a little into the surface so the beam's base does not float above it.
        /// </summary>
        private const float GroundSink = 0.3f;
        private static float _nextCheck;
        private static int _goneCount;
        private static Player _owner;

        /// <summary>Logout. The tombstone this pointed at is gone with the world.</summary>
        internal static void ClearSession()
        {
            Remove();
            _grave = ZDOID.None;
            _owner = null;
        }

        internal static void Mark(Player player, Vector3 at, ZDOID grave)
        {
            _at = at;
            _grave = grave;
            _grounded = Ground();
            Save(player);
            Place();
        }

        /// <summary>Snaps the beam to the surface under its point, since that point is
        /// where the player stood, possibly with air beneath it. Left there, the beam
        /// would stop in midair over every place the player jumped or fell from.</summary>
        /// <returns>True once it settles, so the record is rewritten exactly once rather
        /// than every look for ground that has already been found.</returns>
        private static bool Ground()
        {
            // Cast from half a unit above the point, so a surface just at it is still hit.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            Vector3 above = _at + Vector3.up * 0.5f;

            float top = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(above, Vector3.down, GroundSearch, mask))
            {
                // The highest surface hit below the point is the ground. Loose things
                // with a rigidbody are skipped rather than counted as ground.
                if (!hit.collider.attachedRigidbody && hit.point.y > top)
                {
                    top = hit.point.y;
                }
            }

            // Nothing found — part of the world not loaded yet — keeps the record as is,
            // and the next look tries again.
            if (float.IsNegativeInfinity(top))
            {
                return false;
            }

            // A miss leaves _at as it was, so a later Ground call tries from the same point.
            _at.y = top - GroundSink;
            return true;
        }

        private static void Save(Player player)
        {
            // No grave means no record at all, so Load will find nothing next time.
            if (_grave == ZDOID.None)
            {
                player.m_customData.Remove(SaveKey);
                return;
            }

            CultureInfo c = CultureInfo.InvariantCulture;
            // Invariant culture on both write and read, so a decimal comma cannot break the
            // comma-joined fields.
            player.m_customData[SaveKey] = string.Join(",",
                _at.x.ToString("0.##", c), _at.y.ToString("0.##", c), _at.z.ToString("0.##", c),
                _grave.UserID.ToString(c), _grave.ID.ToString(c));
        }

        private static void Load(Player player)
        {
            _grave = ZDOID.None;
            if (!player.m_customData.TryGetValue(SaveKey, out string value))
            {
                return;
            }

            CultureInfo c = CultureInfo.InvariantCulture;
            NumberStyles s = NumberStyles.Any;
            string[] parts = value.Split(',');
            // Anything other than five parseable fields leaves _grave as None, so no beam is
            // shown.
            if (parts.Length != 5
                || !float.TryParse(parts[0], s, c, out float x)
                || !float.TryParse(parts[1], s, c, out float y)
                || !float.TryParse(parts[2], s, c, out float z)
                || !long.TryParse(parts[3], s, c, out long hi)
                || !uint.TryParse(parts[4], s, c, out uint lo))
            {
                return;
            }

            _at = new Vector3(x, y, z);
            _grave = new ZDOID(hi, lo);
        }

        private static void Forget()
        {
            Remove();
            _grave = ZDOID.None;
            if (Player.m_localPlayer)
            {
                Save(Player.m_localPlayer);
            }
        }

        private static void Place()
        {
            Remove();
            // Always removes the old beam first, so at most one beam ever exists.
            if (_grave == ZDOID.None || !PluginConfig.GraveBeacon.IsOn())
            {
                return;
            }

            _beam = LightBeam.Make(SaveKey, _at, Height, Width, Core, Halo);
            _goneCount = 0;
            _nextCheck = Time.time + CheckInterval;
        }

        private static void Remove()
        {
            _beam?.Destroy();
            _beam = null;
        }

        /// <summary>Turns toward the player and goes away when the tombstone has, by
        /// being emptied or by anything else clearing it.</summary>
        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                Player local = Player.m_localPlayer;
                // Covers login, logout and character change: the beam and its record follow the
                // player who is local now.
                bool swapped = local != _owner;
                if (swapped)
                {
                    _owner = local;
                    Remove();
                    _grounded = false;
                    if (local)
                    {
                        Load(local);
                    }
                    Place();
                }

                if (_grave == ZDOID.None)
                {
                    return;
                }

                _beam?.Face();

                if (Time.time < _nextCheck)
                {
                    return;
                }

                _nextCheck = Time.time + CheckInterval;

                // Follows the setting being turned on or off.
                bool on = _beam != null;
                // Place brings the beam into line with the setting either way: on builds it, off
                // removes it.
                if (on != PluginConfig.GraveBeacon.IsOn())
                {
                    Place();
                }

                if (!local || local.IsTeleporting() || Utils.DistanceXZ(
                        local.transform.position, _at) > CheckRange
                    || !ZNetScene.instance || !ZNetScene.instance.IsAreaReady(_at))
                {
                    // Out of reach decides nothing — the pile may be where they
                    // left it. Reading it as gone is reserved for standing here
                    // looking at an area that has finished loading.
                    _goneCount = 0;
                    return;
                }

                // Grounding waits for this point, when the area is loaded, and its success is
                // saved once.
                if (!_grounded && Ground())
                {
                    _grounded = true;
                    Save(local);
                    Place();
                }

                // Counted as gone only when there is neither a loaded instance nor a ZDO for the
                // grave.
                bool gone = !ZNetScene.instance.FindInstance(_grave)
                            && ZDOMan.instance.GetZDO(_grave) == null;

                _goneCount = gone ? _goneCount + 1 : 0;
                if (_goneCount >= GoneChecks)
                {
                    Forget();
                }
            }
            catch (Exception ex)
            {
                PatchGuard.Fail(Feature, ex);
            }
        }
    }
}
