/*
 * Spreads mining blows across a rock's parts for a player with the Vein-Shatter blessing, and
 * breaks whatever is left once it is small enough. Deposit puts both rock types behind one
 * interface: Parted wraps MineRock and Fractured wraps MineRock5. Each hit patch builds a Strike
 * in its Prefix through Before and Read, recording the struck part's health and the parts touching
 * it. Its Postfix, through After and Work, then deals scaled copies of the blow to those
 * neighbours and, past the shatter threshold, finishes every remaining part. Each extra part
 * broken costs the attacker tool durability, charged on the attacker's own client.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Patches
{
    internal static class VeinShatterPatch
    {
        private const string Feature = "Vein-Shatter Rite";
        private const string VeinWearRpc = "TempestRite_VeinWear";

        private const float NeighborGap = 0.6f;

        /// <summary>
        /// Set while Work runs: the hits it deals re-enter the patched methods, and Before returns
        /// null for them, so follow-up hits never spread again.
        /// </summary>
        private static bool _working;

        private abstract class Deposit
        {
            internal abstract ZNetView View { get; }
            internal abstract int Count { get; }
            internal abstract int MinToolTier { get; }
            internal abstract DropTable Drops { get; }

            /// <summary>
            /// Health of one undamaged part; ShouldShatter multiplies it by Count to get the whole
            /// formation's health.
            /// </summary>
            internal abstract float Full { get; }

            /// <summary>
            /// Fractured reloads part health here so Read and Work see current values; Parted reads
            /// from the ZDO and needs nothing.
            /// </summary>
            internal abstract void Load();
            internal abstract float Health(int index);
            internal abstract Collider Collider(int index);
            internal abstract void Hit(HitData hit, int index);
        }

        private sealed class Parted : Deposit
        {
            private MineRock _rock;

            public Parted(MineRock rock) => _rock = rock;

            internal override ZNetView View => _rock.m_nview;
            internal override int Count => _rock.m_hitAreas?.Length ?? 0;
            internal override int MinToolTier => _rock.m_minToolTier;
            internal override DropTable Drops => _rock.m_dropItems;
            internal override float Full => _rock.GetHealth();

            internal override void Load() { }

            /// <summary>
            /// Per-part health is stored under "Health" plus the index, and a part not yet written
            /// counts as full.
            /// </summary>
            internal override float Health(int index)
                => View.GetZDO().GetFloat("Health" + index, _rock.GetHealth());

            internal override Collider Collider(int index) => _rock.m_hitAreas[index];
            /// <summary>
            /// The hit is passed with sender 0.
            /// </summary>
            internal override void Hit(HitData hit, int index) => _rock.RPC_Hit(0, hit, index);
        }

        private sealed class Fractured : Deposit
        {
            private MineRock5 _rock;

            public Fractured(MineRock5 rock) => _rock = rock;

            internal override ZNetView View => _rock.m_nview;
            internal override int Count => _rock.m_hitAreas?.Count ?? 0;
            internal override int MinToolTier => _rock.m_minToolTier;
            internal override DropTable Drops => _rock.m_dropItems;
            /// <summary>
            /// With health 100, world level 2 and multiplier 0.5, full health is 100 + 2 × 100 ×
            /// 0.5 = 200.
            /// </summary>
            internal override float Full
                => _rock.m_health + Game.m_worldLevel * _rock.m_health * Game.instance.m_worldLevelMineHPMultiplier;

            internal override void Load() => _rock.LoadHealth();
            internal override float Health(int index) => _rock.m_hitAreas[index].m_health;
            internal override Collider Collider(int index) => _rock.m_hitAreas[index].m_collider;
            internal override void Hit(HitData hit, int index) => _rock.RPC_Damage(0, hit, index);
        }

        private sealed class Strike
        {
            public Strike(HitData hit, Player attacker, float before, List<int> neighbors)
            {
                Hit = hit;
                Attacker = attacker;
                Before = before;
                Neighbors = neighbors;
            }

            internal HitData Hit { get; }
            internal Player Attacker { get; }
            internal float Before { get; }
            internal List<int> Neighbors { get; }
        }

        private static Strike Before(Deposit deposit, HitData hit, int index)
        {
            if (_working || PatchGuard.IsDisabled(Feature) || hit == null) return null;
            try
            {
                return Read(deposit, hit, index);
            }
            catch (System.Exception e)
            {
                PatchGuard.Fail(Feature, e);
                return null;
            }
        }

        private static void After(Deposit deposit, int index, object state)
        {
            if (!(state is Strike strike) || PatchGuard.IsDisabled(Feature)) return;
            _working = true;
            try
            {
                Work(deposit, index, strike);
            }
            catch (System.Exception e)
            {
                PatchGuard.Fail(Feature, e);
            }
            finally
            {
                _working = false;
            }
        }

        /// <summary>Judges the swing, and remembers what spreading it needs.</summary>
        private static Strike Read(Deposit deposit, HitData hit, int index)
        {
            ZNetView view = deposit.View;
            // Only the owner of the rock's network view spreads the blow, and only for a valid
            // part index.
            if (!view || !view.IsValid() || !view.IsOwner() || index < 0 || index >= deposit.Count) return null;

            Player attacker = hit.GetAttacker() as Player;
            if (attacker == null || !Blessings.Has(attacker, WeatherKind.VeinShatter)) return null;

            if (!hit.CheckToolTier(deposit.MinToolTier)) return null;
            if (IsExcluded(deposit)) return null;

            deposit.Load();
            float before = deposit.Health(index);
            // A part that is already broken leaves nothing to compare against later.
            if (before <= 0f) return null;

            var neighbors = new List<int>();
            Collider center = deposit.Collider(index);

            // Neighbours are gathered only for point hits; a blow with an area radius gets no
            // neighbours to spread to.
            if (center && hit.m_radius <= 0f)
            {
                Bounds around = center.bounds;
                // Bounds.Expand grows the total size, so each face moves out by 0.6, and parts
                // within that gap count as touching.
                around.Expand(NeighborGap * 2f);

                for (int i = 0; i < deposit.Count; i++)
                {
                    if (i == index || deposit.Health(i) <= 0f) continue;
                    Collider other = deposit.Collider(i);
                    if (other && around.Intersects(other.bounds)) neighbors.Add(i);
                }
            }

            // The hit is cloned so every copy dealt later starts from the blow as it arrived.
            return new Strike(hit.Clone(), attacker, before, neighbors);
        }

        /// <summary>Settles the blessing once the vanilla code has dealt its damage.</summary>
        private static void Work(Deposit deposit, int index, Strike strike)
        {
            ZNetView view = deposit.View;
            if (!view || !view.IsValid()) return;

            // The blow did no damage: there is nothing to follow up on.
            if (deposit.Health(index) >= strike.Before) return;

            float spread = Mathf.Clamp01(PluginConfig.VeinSpread.Value);
            if (spread > 0f)
            {
                foreach (int around in strike.Neighbors)
                {
                    if (!view.IsValid()) return;                       // dug out mid-spread
                    if (deposit.Health(around) <= 0f) continue;

                    HitData side = strike.Hit.Clone();
                    // Each neighbour takes the blow scaled by VeinSpread, clamped to 0..1: with
                    // 0.5, a 40-damage hit deals 20 to each.
                    side.m_damage.Modify(spread);
                    Deal(deposit, side, around);
                }
            }

            // Whatever is left once that lands completes the rock outright. A
            // chip taken in an earlier blow still counts toward it.
            if (!view.IsValid() || !ShouldShatter(deposit)) return;

            int pieces = 0;
            // The loop stops as soon as the rock's view becomes invalid partway through.
            for (int i = 0; i < deposit.Count && view.IsValid(); i++)
            {
                float health = deposit.Health(i);
                if (health <= 0f) continue;

                HitData blow = strike.Hit.Clone();
                // The damage is replaced by one plain amount equal to the part's health plus 1, so
                // a part with 30 health takes a 31 blow.
                blow.m_damage = new HitData.DamageTypes { m_damage = health + 1f };
                Deal(deposit, blow, i);
                // Only parts other than the struck one count toward wear.
                if (i != index) pieces++;
            }

            Wear(strike.Attacker, pieces);
        }

        /// <summary>Aims one continuation at the centre of its part and deals it.</summary>
        private static void Deal(Deposit deposit, HitData hit, int index)
        {
            Collider body = deposit.Collider(index);
            hit.m_hitCollider = null;
            hit.m_radius = 0f;
            if (body) hit.m_point = body.bounds.center;

            deposit.Hit(hit, index);
        }

        /// <summary>True once what is left of the whole formation is small enough.</summary>
        private static bool ShouldShatter(Deposit deposit)
        {
            float at = Mathf.Clamp01(PluginConfig.VeinShatterAt.Value);
            if (at <= 0f) return false;       // setting 0 turns the shatter off

            float full = deposit.Full * deposit.Count;
            float left = 0f;
            for (int i = 0; i < deposit.Count; i++) left += Mathf.Max(0f, deposit.Health(i));

            // With 10 parts of 50 health and VeinShatterAt at 0.25, the limit is 125: 120 health
            // left shatters, 130 does not, and a rock with nothing left never shatters.
            return left > 0f && left <= full * at;
        }

        private static bool IsExcluded(Deposit deposit)
        {
            HashSet<int> excluded = PluginConfig.VeinExcludedPrefabs();
            if (excluded.Count == 0) return false;

            // A rock is excluded by its own prefab hash, or by the name hash of any item it can
            // drop.
            if (excluded.Contains(deposit.View.GetZDO().GetPrefab())) return true;

            if (deposit.Drops?.m_drops != null)
            {
                foreach (DropTable.DropData drop in deposit.Drops.m_drops)
                {
                    if (drop.m_item && excluded.Contains(drop.m_item.name.GetStableHashCode())) return true;
                }
            }
            return false;
        }

        /// <summary>Durability for every extra part broken, charged on the attacker's own client.</summary>
        private static void Wear(Player attacker, int pieces)
        {
            if (pieces <= 0) return;

            // Durability lives on the attacker's client, so for another player the count is sent
            // by routed RPC to the owner of that player's ZDO.
            if (attacker == Player.m_localPlayer) WearLocal(pieces);
            else if ((bool)attacker.m_nview)
            {
                ZDO zdo = attacker.m_nview.GetZDO();
                if (zdo != null && ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), VeinWearRpc, pieces);
                }
            }
        }

        /// <summary>
        /// Routed calls named VeinWearRpc reach RPC_VeinWear only after this has registered the
        /// handler.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc) => rpc.Register<int>(VeinWearRpc, RPC_VeinWear);

        private static void RPC_VeinWear(long sender, int pieces)
        {
            if (PatchGuard.IsDisabled(Feature) || !Blessings.IsActive(WeatherKind.VeinShatter)) return;
            // The receiver checks its own blessing and clamps the count to 0..100 before charging
            // it.
            try { WearLocal(Mathf.Clamp(pieces, 0, 100)); }
            catch (System.Exception e) { PatchGuard.Fail(Feature, e); }
        }

        private static void WearLocal(int pieces)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData tool = player ? player.GetCurrentWeapon() : null;
            if (tool == null || !tool.m_shared.m_useDurability || pieces <= 0) return;

            // Wear is drain × durability rate × pieces, floored at 0: a drain of 1 at rate 1 for 3
            // pieces takes 3 durability.
            tool.m_durability = Mathf.Max(
                0f, tool.m_durability - tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate * pieces);
        }

        /// <summary>
        /// Reads the strike before the vanilla method runs, then follows up once
        /// it has dealt its damage.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        private static class FracturedHit
        {
            /// <summary>
            /// A null state from Before makes After do nothing for this hit.
            /// </summary>
            private static void Prefix(MineRock5 __instance, HitData hit, int hitAreaIndex, out object __state)
                => __state = Before(new Fractured(__instance), hit, hitAreaIndex);

            private static void Postfix(MineRock5 __instance, int hitAreaIndex, object __state)
                => After(new Fractured(__instance), hitAreaIndex, __state);
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static class PartedHit
        {
            /// <summary>
            /// MineRock gets the same Prefix and Postfix pairing through the Parted wrapper.
            /// </summary>
            private static void Prefix(MineRock __instance, HitData hit, int hitAreaIndex, out object __state)
                => __state = Before(new Parted(__instance), hit, hitAreaIndex);

            private static void Postfix(MineRock __instance, int hitAreaIndex, object __state)
                => After(new Parted(__instance), hitAreaIndex, __state);
        }
    }
}
