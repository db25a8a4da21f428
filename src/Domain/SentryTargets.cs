using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using LanleRel.TempestRite.Common;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

// Which creature a sentry picks while the Sentry Sight is up, and how it aims at it.
//
// Only creatures the turret's own sense can reach are weighed. A bolt takes time to arrive,
// so each creature is led by its measured movement, and the bolt is sent only when its whole
// flight is clear.
internal static class SentryTargets
{
    /// <summary>
    /// Scales the turret's sense ranges while the Sight reaches it; the sense callers are not shown
    /// here, so the factor applies wherever they read it.
    /// </summary>
    internal const float SightMultiplier = 2f;

    // The layers a bolt can strike, resolved once.
    private static int _boltMask;

    /// <summary>
    /// Wider than the centreline ray, so a creature the bolt would graze but not strike still stops
    /// the shot.
    /// </summary>
    private const float SpareMargin = 0.35f; // m: a bolt passing within this counted as fired over
    /// <summary>
    /// Extends the test past the goal in case the bolt overshoots; ClearFlight writes the same 8 m
    /// as a literal, so changing this alone changes nothing.
    /// </summary>
    private const float CheckBeyond = 8f; // m: fire this far past the target to be sure

    // How long a target without a clear shot is passed over by its turret.
    private const float BlockedFor = 3f;
    /// <summary>
    /// Shared hit buffer: a ray or sweep that hits more than 32 colliders only reports 32, and the
    /// buffer is reused on every call, so results must be read before the next cast.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[32];

    // Per turret, so one turret's sightline does not decide for its neighbour.
    private static readonly Dictionary<Turret, (Character Target, float Until)> Blocked = new();
    /// <summary>
    /// Not read by any method in this class.
    /// </summary>
    private const float ShootWithin = 4f;

    // The turret Pick is choosing a target for.
    internal static Turret Aiming;

    // Degrees between the eye's heading and the aim point beyond which the turret holds its
    // fire and only turns.
    private const float SteerWithin = 12f;
    /// <summary>
    /// Reused for every flight so no list is allocated per shot; its content is only valid until
    /// the next ClearFlight call.
    /// </summary>
    private static readonly List<Vector3> PathPoints = new();

    // Contributed to the Sight's work list.
    internal static readonly SpedWork Work = new SentryWork();

    // (gravity, drag) per ammo, by name: the projectile component is read once rather than
    // per target per tick.
    private static readonly Dictionary<string, (float Gravity, float Drag)> Flights = new();

    // Where each creature has been, sampled while a turret aims at it, so its velocity comes
    // from its movement.
    private sealed class Track
    {
        /// <summary>
        /// Samples belong to this target only; a new target empties the ring before anything is
        /// measured.
        /// </summary>
        internal Character Target;
        internal readonly float[] Times = new float[TrackSamples];
        internal readonly Vector3[] Positions = new Vector3[TrackSamples];
        internal int Count;
        /// <summary>
        /// Slot the next sample is written to; the newest sample sits one slot before it, wrapping
        /// round.
        /// </summary>
        internal int Next;
    }

    /// <summary>
    /// Keyed by turret object; destroyed turrets stay as keys until Prune runs once the table
    /// passes 64 entries.
    /// </summary>
    private static readonly Dictionary<Turret, Track> Tracks = new();
    private static readonly List<Turret> GoneTurrets = new();
    /// <summary>
    /// Samples older than this, counted back from the newest, are ignored, so a creature that has
    /// just turned is led on its new heading.
    /// </summary>
    private const float TrackWindow = 0.25f; // seconds: aim on what the creature did just now
    /// <summary>
    /// At one sample per tick, 24 samples cover more than the window at ordinary frame rates, so
    /// the window, not the ring, usually limits the span.
    /// </summary>
    private const int TrackSamples = 24;

    private sealed class SentryWork : SpedWork
    {
        public SentryWork() : base(WeatherKind.SentrySight)
        {
        }

        internal override float Speed => 1f;
        internal override bool ShowMotes => PluginConfig.ShowSentrySightMotes.IsOn();

        // Only turrets that target enemies take part.
        internal override float? Takes(GameObject prefab)
        {
            Turret turret = prefab.GetComponent<Turret>();
            // 0.8 is the value handed to the Sight's work list for turrets that target enemies;
            // null leaves every other turret out.
            return turret && turret.m_targetEnemies ? 0.8f : null;
        }

        // A turret is busy while it has ammo loaded.
        internal override bool Busy(ZDO zdo, ZNetView view)
        {
            Turret turret = view.GetComponent<Turret>();
            // A turret without ammo does no work for the Sight.
            return turret && turret.HasAmmo();
        }

        // Sleeping does not hurry a sentry.
        internal override void Hurry(ZDO zdo, ZNetView view, double seconds)
        {
        }

        // Motes drift just above the turret's eye.
        internal override Vector3 MotesAt(ZNetView view, Vector3 position)
        {
            Turret turret = view.GetComponent<Turret>();
            // Turrets without an eye fall back to a fixed height above the given position.
            return turret && turret.m_eye
                ? turret.m_eye.transform.position + (Vector3.up * 0.4f)
                : position + (Vector3.up * 1.5f);
        }
    }

    internal static bool Reaches(Component turret) =>
        turret && WeatherState.Reaches(WeatherKind.SentrySight, turret.transform.position);

    // Which creature a sentry picks while the Sight is up.
    internal static Character Pick(
        Transform me,
        Vector3 eye,
        float hearRange,
        float viewRange,
        float viewAngle,
        bool alerted,
        bool mistVision,
        bool passiveAggressive
    )
    {
        bool spareAnimals = PluginConfig.SentrySpareAnimals.IsOn();
        Turret firing = Aiming;
        // The turret's current target, whose measured velocity and current-target bonus are used
        // below.
        Character already = firing ? firing.m_target : null;
        float boltDamage = firing ? BoltDamage(firing) : 0f;
        // Falls back to the ammo in the turret when nothing has been fired yet; a null here means
        // the straight-line test is used instead of the arc.
        ItemDrop.ItemData ammo = firing ? (firing.m_lastAmmo ?? firing.GetAmmoItem()) : null;
        // Zero when there is no ammo, which makes HitChance return 1.
        float boltSpeed = ammo?.m_shared.m_attack.m_projectileVel ?? 0f;

        Character best = null;
        // Worth can come out negative, so any creature that is there beats the starting value;
        // against nothing, the turret is left to its own choice.
        float best_worth = float.MinValue;

        foreach (Character character in Character.GetAllCharacters())
        {
            // Players, tamed and dead creatures are skipped before any other check runs.
            if (!character || character.IsPlayer() || character.IsTamed() || character.IsDead())
            {
                continue;
            }

            if (!IsFoe(character))
            {
                continue;
            }

            // IsFoe has already required a BaseAI, so ai is not null here.
            BaseAI ai = character.GetBaseAI();

            // A sleeping creature is left alone.
            if (ai.IsSleeping())
            {
                continue;
            }

            // Animals are spared when the setting asks for it.
            if (spareAnimals && ai is AnimalAI)
            {
                continue;
            }

            // The turret's own sense: a creature it could not have sensed is not one it shoots.
            if (
                !BaseAI.CanSenseTarget(
                    me,
                    eye,
                    hearRange,
                    viewRange,
                    viewAngle,
                    alerted,
                    mistVision,
                    character,
                    passiveAggressive
                )
            )
            {
                continue;
            }

            float distance = Vector3.Distance(character.transform.position, me.position);
            Vector3 velocity =
                character == already ? MovingAt(firing, character) : character.GetVelocity();
            if (Walking(character))
            {
                velocity.y = 0f; // a walker's stride through the ground is not its walking
            }
            float chance = HitChance(character.GetRadius(), velocity.magnitude, distance, boltSpeed);
            float worth = Score(
                character.GetMaxHealth(),
                character.GetHealth(),
                StrongestHit(character),
                distance,
                viewRange,
                MoodOf(ai),
                boltDamage,
                character == already,
                chance
            );
            // Scoring comes before the sightline tests so the costly casts run only for a creature
            // that would beat the current best.
            if (worth <= best_worth)
            {
                continue;
            }

            // A target this turret found blocked a moment ago is passed over until its hold runs
            // out.
            if (firing && IsBlocked(firing, character))
            {
                continue;
            }

            // A creature standing behind something else is not being shot at: the bolt's
            // flight to it must be clear.
            if (
                firing
                && (
                    ammo is not null
                        ? !ClearFlight(firing, eye, character.GetCenterPoint(), character.GetCenterPoint(), ammo, character)
                        : !ClearShot(firing, eye, character.GetCenterPoint(), character)
                )
            )
            {
                continue;
            }

            best = character;
            best_worth = worth;
        }

        return best;
    }

    // What a creature is worth to a sentry:
    //
    // - its size and its strongest blow;
    // - a near creature outscores a far one;
    // - a raiding creature outscores an idle one;
    // - a wounded creature outscores a healthy one, the more so if one bolt would finish it;
    // - the current target is preferred;
    // - and all of it is weighed by the chance the bolt hits.
    internal static float Score(
        float max_health,
        float health,
        float strongest_hit,
        float distance,
        float view_range,
        Mood mood,
        float bolt_damage,
        bool current,
        float hit_chance = 1f
    )
    {
        // At least 1, so the health fraction below never divides by zero.
        max_health = Mathf.Max(1f, max_health);
        health = Mathf.Clamp(health, 0f, max_health);

        // Example: 200 max health and a 30-point blow give 20 + 30 + 1 = 51; the 1 keeps a
        // harmless creature above zero.
        float damage = (max_health / 10f) + Mathf.Max(0f, strongest_hit) + 1f;
        // Ranges from 5 at point blank down to 1/1.2 ≈ 0.83 at or beyond view range; view range is
        // taken as at least 1 m.
        float distance_factor = 1f / (0.2f + Mathf.Clamp01(distance / Mathf.Max(1f, view_range)));

        float mood_factor =
            mood == Mood.Fighting ? 1f
            : mood == Mood.Raiding ? 1.5f
            : 0.5f;

        // 1 at full health, rising towards 2 as health falls; a creature one bolt would kill gets
        // a further ×1.5 (up to 3).
        float health_factor = 2f - (health / max_health);
        if (bolt_damage > 0f && health <= bolt_damage)
        {
            health_factor *= 1.5f;
        }

        // Every factor is positive or zero, so the worth is never negative; it is zero only when
        // the hit chance is zero, which Pick never passes in.
        return damage
                * distance_factor
                * mood_factor
                * health_factor
                * (current ? 1.25f : 1f)
                * Mathf.Clamp01(hit_chance);
    }

    // How likely a bolt is to land: the target's radius against that radius plus half the
    // distance it moves during the bolt's flight, never below a quarter.
    internal static float HitChance(float radius, float speed, float distance, float bolt_speed) =>
        bolt_speed <= 0f
            ? 1f
            : Mathf.Clamp((Mathf.Max(0.2f, radius) / (Mathf.Max(0.2f, radius) + (0.5f * speed * (distance / bolt_speed)))), 0.25f, 1f);

    /// <summary>
    /// Only a MonsterAI can be raiding or fighting; every other AI counts as idle.
    /// </summary>
    private static Mood MoodOf(BaseAI ai)
    {
        if (ai is MonsterAI monster)
        {
            // A creature with a static target counts as raiding, ahead of being alerted or
            // hunting.
            if (monster.GetStaticTarget())
            {
                return Mood.Raiding;
            }

            if (monster.IsAlerted() || monster.HuntPlayer() || monster.GetTargetCreature())
            {
                return Mood.Fighting;
            }

            return Mood.Idle;
        }

        return Mood.Idle;
    }

    // A creature that carries a spawner is never a foe.
    private static bool IsSpawner(Character character) =>
        character.GetComponentInChildren<SpawnArea>(true)
        || character.GetComponentInChildren<CreatureSpawner>(true);

    // The strongest damage of any item the creature carries, raised by its level. Zero for a
    // creature without an inventory.
    private static float StrongestHit(Character character)
    {
        if (character is not Humanoid humanoid || humanoid.GetInventory() is not { } inventory)
        {
            return 0f;
        }
        // Counts every item carried, not only what is equipped.
        float equipped = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            equipped = Mathf.Max(equipped, item.m_shared.m_damages.GetTotalDamage());
        }

        // Each level above the first adds half again: a level 3 creature's blow is doubled.
        return equipped
                * (1f + (Mathf.Max(0, character.GetLevel() - 1) * 0.5f));
    }

    // What a bolt from this sentry deals: the total damage of its last ammo.
    private static float BoltDamage(Turret turret)
    {
        ItemDrop.ItemData ammo = turret.m_lastAmmo;
        return ammo?.m_shared.m_damages.GetTotalDamage() ?? 0f;
    }

    // Whether a straight line from `from` to `to` reaches the target without the world or
    // anything that is not the target coming between them.
    internal static bool ClearShot(
        Turret turret,
        Vector3 from,
        Vector3 to,
        Character target
    ) => ClearSegment(turret, from, to, target, 0f, endsAtTarget: true, sparedOnly: false);

    // One segment of a flight: a ray, or a sphere sweep when a radius is given. A creature the
    // sentry would not fire at, or a spawner, anywhere along it blocks the shot; with
    // `sparedOnly` false, so does any world geometry, except right at the end of a segment that
    // ends at the target.
    private static bool ClearSegment(
        Turret turret,
        Vector3 from,
        Vector3 to,
        Character target,
        float radius,
        bool endsAtTarget,
        bool sparedOnly
    )
    {
        // The mask is built on first use; zero stays the marker for "not yet built".
        if (_boltMask is 0)
        {
            _boltMask = LayerMask.GetMask(
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "piece_nonsolid",
                "terrain",
                "character",
                "character_net",
                "character_ghost",
                "hitbox",
                "character_noenv",
                "vehicle"
            );
        }

        Vector3 delta = to - from;
        float length = delta.magnitude;
        // A segment shorter than 5 cm cannot hide anything and is passed as clear.
        if (length < 0.05f)
        {
            return true;
        }

        Vector3 direction = delta / length;
        int count =
            radius > 0f
                ? UnityEngine.Physics.SphereCastNonAlloc(
                    from,
                    radius,
                    direction,
                    Hits,
                    length,
                    _boltMask,
                    QueryTriggerInteraction.Ignore
                )
                : UnityEngine.Physics.RaycastNonAlloc(
                    from,
                    direction,
                    Hits,
                    length,
                    _boltMask,
                    QueryTriggerInteraction.Ignore
                );
        for (int i = 0; i < count; i++)
        {
            Collider collider = Hits[i].collider;
            // The turret's own colliders never block its shot.
            if (!collider || collider.GetComponentInParent<Turret>() == turret)
            {
                continue;
            }

            Character character = collider.GetComponentInParent<Character>();
            if (character == target)
            {
                continue;
            }

            // A bolt that would hit a spawner, or a creature the turret would not fire at,
            // never leaves the muzzle.
            if (character ? !IsFoe(character) : (collider.GetComponentInParent<SpawnArea>() || collider.GetComponentInParent<CreatureSpawner>()))
            {
                return false;
            }

            // Other foes in the way do not block: the bolt may hit them instead.
            if (sparedOnly || character)
            {
                continue;
            }

            // Geometry right at the target's end of the segment is where the bolt lands.
            if (endsAtTarget && Hits[i].distance > length - 0.3f)
            {
                continue;
            }

            return false;
        }
        return true;
    }

    /// <summary>
    /// Only the same target is held back; the turret may still pick another creature during the
    /// hold.
    /// </summary>
    private static bool IsBlocked(Turret turret, Character character) =>
        Blocked.TryGetValue(turret, out (Character Target, float Until) blocked)
        && blocked.Target == character
        && Time.time < blocked.Until;

    private static void Block(Turret turret, Character character)
    {
        // Destroyed turrets and expired entries are dropped once the table grows.
        if (Blocked.Count > 64)
        {
            GoneTurrets.Clear();
            foreach (KeyValuePair<Turret, (Character Target, float Until)> known in Blocked)
            {
                if (!known.Key || Time.time >= known.Value.Until)
                {
                    GoneTurrets.Add(known.Key);
                }
            }
            foreach (Turret gone in GoneTurrets)
            {
                Blocked.Remove(gone);
            }
        }
        // Replaces any earlier entry: each turret holds back only its most recent blocked target.
        Blocked[turret] = (character, Time.time + BlockedFor);
    }

    // Whether a bolt fired from `eye` towards `aim` flies clear to `goal`, tested along every
    // point of its arc, and past the goal for a few metres at the spare width.
    internal static bool ClearFlight(
        Turret turret,
        Vector3 eye,
        Vector3 aim,
        Vector3 goal,
        ItemDrop.ItemData ammo,
        Character target
    )
    {
        float speed = Mathf.Max(1f, ammo.m_shared.m_attack.m_projectileVel);
        (float gravity, float drag) = FlightOf(ammo);
        // The shot is launched straight at the aim point; the arc comes from gravity and drag in
        // FlightPath.
        FlightPath(eye, ((aim - eye).normalized * speed), gravity, drag, goal, Time.fixedDeltaTime, PathPoints);
        for (int segment = 1; segment < PathPoints.Count; segment++)
        {
            // Only the final segment is allowed to end in the geometry at the target.
            bool checks_target = segment == PathPoints.Count - 1;
            // The bolt's centreline, against everything.
            if (!ClearSegment(turret, PathPoints[segment - 1], PathPoints[segment], target, 0f, checks_target, sparedOnly: false))
            {
                return false;
            }
            // The spare width, against creatures that must not be fired over.
            if (!ClearSegment(turret, PathPoints[segment - 1], PathPoints[segment], target, SpareMargin, checks_target, sparedOnly: true))
            {
                return false;
            }
        }

        // FlightPath always adds at least two points, so this only guards the tail test below.
        if (PathPoints.Count < 2)
        {
            return true;
        }
        // Carried past the goal, so a creature in the tail end of the flight is not shot.
        Vector3 last = PathPoints[PathPoints.Count - 1];
        Vector3 along = (last - PathPoints[PathPoints.Count - 2]).normalized;
        return ClearSegment(turret, last, last + (along * 8f), target, SpareMargin, endsAtTarget: false, sparedOnly: true);
    }

    // Where a bolt released now goes, stepped the way the projectile integrates (gravity, then
    // drag against the move): a list of points down the flight, so a line is tested against
    // every turn the arc makes.
    internal static void FlightPath(
        Vector3 from,
        Vector3 velocity,
        float gravity,
        float drag,
        Vector3 goal,
        float step,
        List<Vector3> points
    )
    {
        points.Clear();
        points.Add(from);
        // Distances are measured on the ground plane, so a goal straight above or below the eye
        // counts as no range.
        Vector2 horizontal = new(goal.x - from.x, goal.z - from.z);
        float range = horizontal.magnitude;
        // With no range, or with neither gravity nor drag, the flight is one straight segment from
        // eye to goal.
        if (range < 0.5f || (gravity <= 0f && drag <= 0f))
        {
            points.Add(goal);
            return;
        }
        horizontal /= range;

        // At least 5 ms per step, so a zero fixed step cannot stall the loop.
        float dt = Mathf.Max(0.005f, step);
        // A bound on the steps, so a flight that never arrives still ends.
        const int max_points = 1000;

        Vector3 position = from;
        float along = 0f;
        for (int step_count = 0; step_count < max_points; step_count++)
        {
            velocity += Vector3.down * (gravity * dt);
            // Drag is applied against the direction of motion and grows with the square of speed.
            velocity -= velocity.normalized * (velocity.sqrMagnitude * drag * dt);
            Vector3 next = position + (velocity * dt);
            float reach = Vector2.Dot(new Vector2(next.x - from.x, next.z - from.z), horizontal);

            // Stops at the goal's range, or where the bolt stops advancing towards it, keeping the
            // last point either way.
            if (reach >= range || reach <= along)
            {
                points.Add(next);
                return;
            }
            // Every fifth step is kept as a point of the path.
            if (step_count % 5 == 4)
            {
                points.Add(next);
            }
            position = next;
            along = reach;
        }
        // After 1000 steps the flight ends where the bolt last was, short of the goal.
        points.Add(position);
    }

    // A sentry's foes: creatures that are not players, not tamed, not training dummies, have
    // an AI, and carry no spawner.
    private static bool IsFoe(Character character) =>
        !character.IsPlayer()
        && !character.IsTamed()
        && character.m_faction is not Character.Faction.TrainingDummy
        && character.GetBaseAI()
        && !IsSpawner(character);

    // Where a bolt from this sentry must be aimed: the target is advanced by its measured
    // velocity for as long as the bolt takes to get there, and the aim is raised by the drop
    // the bolt's gravity and drag give it on the way.
    internal static Vector3 AimPoint(Turret turret, Character target, ItemDrop.ItemData ammo) =>
        AimPoint(turret, target, ammo, out _, out _);

    internal static Vector3 AimPoint(
        Turret turret,
        Character target,
        ItemDrop.ItemData ammo,
        out float seconds,
        out Vector3 velocity
    )
    {
        Vector3 eye = turret.m_eye.transform.position;
        Vector3 center = target.GetCenterPoint();
        // Read off the creature's actual movement, so one walking is aimed where it is going.
        velocity = MovingAt(turret, target);

        float speed = Mathf.Max(1f, ammo.m_shared.m_attack.m_projectileVel);
        (float gravity, float drag) = FlightOf(ammo);
        // First guess at the flight time: the straight distance at launch speed, refined in the
        // loop below.
        seconds = Vector3.Distance(center, eye) / speed;

        Vector3 aim = center;
        float arc = 0f;
        // A walker keeps to the ground it walks on.
        bool on_ground =
            Walking(target) && velocity.sqrMagnitude > 0.01f && ZoneSystem.instance;
        // The ground height under the target now, the base against which the climb or drop ahead
        // is measured.
        float ground_now = on_ground ? ZoneSystem.instance.GetGroundHeight(center) : 0f;

        // Each pass re-leads the target by the latest flight time and corrects the lift for the
        // drop found; five passes is a fixed limit, not a convergence test.
        const int iterations = 5;
        for (int i = 0; i < iterations; i++)
        {
            aim = Ahead(center, velocity, seconds, on_ground, ground_now);
            if (gravity <= 0f && drag <= 0f)
            {
                seconds = Vector3.Distance(aim, eye) / speed;
            }
            else
            {
                Vector3 flown_to = aim + (Vector3.up * arc);
                Vector3 shot = (flown_to - eye).normalized * speed;
                // If the bolt cannot reach the point, the last lift and lead found are kept.
                if (!Fly(eye, shot, gravity, drag, aim, Time.fixedDeltaTime, out float height, out seconds))
                {
                    break;
                }
                // Lift the aim by how far the bolt fell short of the point. Example: aim.y 10 and
                // arrival at 9.2 adds 0.8 m to the next pass.
                arc += aim.y - height;
            }
        }

        return aim + new Vector3(0f, arc, 0f);
    }

    // Where a point moving at `velocity` is after `seconds`. A walker follows the change in
    // ground height, but only where the slope is no steeper than the distance covered.
    internal static Vector3 Ahead(
        Vector3 center,
        Vector3 velocity,
        float seconds,
        bool walking,
        float ground_now
    )
    {
        Vector3 ahead = center + (velocity * seconds);
        if (!walking)
        {
            return ahead;
        }

        float rise = ZoneSystem.instance.GetGroundHeight(ahead) - ground_now;
        float run = new Vector2(ahead.x - center.x, ahead.z - center.z).magnitude;
        // Follows the ground only where the slope is at most 45°; a steeper change, such as a
        // cliff edge, keeps the height the target has now.
        if (Mathf.Abs(rise) <= run)
        {
            ahead.y += rise;
        }
        return ahead;
    }

    internal static Vector3 Ahead(Character target, Vector3 velocity, float seconds)
    {
        Vector3 center = target.GetCenterPoint();
        // A walker that is barely moving, or with no zone system, is led in a straight line.
        bool walking = Walking(target) && velocity.sqrMagnitude > 0.01f && ZoneSystem.instance;
        return Ahead(center, velocity, seconds, walking, walking ? ZoneSystem.instance.GetGroundHeight(center) : 0f);
    }

    // Where a projectile is at a given range, integrated the way its projectile component integrates
    // it: gravity, then drag against the move. Returns false when the goal is too close or the
    // projectile never reaches that range.
    internal static bool Fly(
        Vector3 from,
        Vector3 velocity,
        float gravity,
        float drag,
        Vector3 goal,
        float step,
        out float height,
        out float seconds
    )
    {
        height = goal.y;
        seconds = 0f;

        Vector2 horizontal = new(goal.x - from.x, goal.z - from.z);
        float range = horizontal.magnitude;
        // Too close to find a height at range; the caller keeps its current aim.
        if (range < 0.5f)
        {
            return false;
        }
        horizontal /= range;

        float dt = Mathf.Max(0.005f, step);
        Vector3 position = from;
        float along = 0f;

        const int max_steps = 1000;
        for (int step_count = 0; step_count < max_steps; step_count++)
        {
            velocity += Vector3.down * (gravity * dt);
            velocity -= velocity.normalized * (velocity.sqrMagnitude * drag * dt);
            Vector3 next = position + (velocity * dt);
            float reach = Vector2.Dot(new Vector2(next.x - from.x, next.z - from.z), horizontal);

            if (reach >= range)
            {
                // Fraction of the last step needed to land exactly at range, used to interpolate
                // both height and time.
                float t = reach > along ? (range - along) / (reach - along) : 1f;
                height = Mathf.Lerp(position.y, next.y, t);
                seconds = (step_count + t) * dt;
                return true;
            }
            if (reach <= along)
            {
                return false; // turned back before it ever got there
            }

            position = next;
            along = reach;
        }
        return false;
    }

    // Samples where a turret's target is, at most once per tick, into that turret's ring of
    // recent positions.
    internal static void Watch(Turret turret, Character target)
    {
        if (!Tracks.TryGetValue(turret, out Track track))
        {
            // Pruning runs only when a turret without a track arrives and the table holds more
            // than 64.
            if (Tracks.Count > 64)
            {
                Prune();
            }
            Tracks[turret] = track = new Track();
        }

        if (track.Target != target)
        {
            track.Target = target;
            track.Count = 0;
            track.Next = 0;
        }

        float now = Time.time;
        // Slot of the most recent sample, stepping back one with wrap-around.
        int last = (track.Next + TrackSamples - 1) % TrackSamples;
        // Only one sample per point in time.
        if (track.Count > 0 && track.Times[last] >= now)
        {
            return;
        }

        track.Times[track.Next] = now;
        track.Positions[track.Next] = target.transform.position;
        track.Next = (track.Next + 1) % TrackSamples;
        track.Count = Mathf.Min(track.Count + 1, TrackSamples);
    }

    // Drops the tracks of destroyed turrets and of targets that are gone.
    private static void Prune()
    {
        GoneTurrets.Clear();
        foreach (KeyValuePair<Turret, Track> known in Tracks)
        {
            if (!known.Key || !known.Value.Target)
            {
                GoneTurrets.Add(known.Key);
            }
        }
        foreach (Turret gone in GoneTurrets)
        {
            Tracks.Remove(gone);
        }
    }

    // What a creature is doing with itself, measured over the oldest sample still inside the
    // window. Too short a span gives no velocity.
    internal static Vector3 MovingAt(Turret turret, Character target)
    {
        if (
            !Tracks.TryGetValue(turret, out Track track)
            || track.Target != target
            || track.Count < 2
        )
        {
            return Vector3.zero;
        }

        int newest = (track.Next + TrackSamples - 1) % TrackSamples;
        float now = track.Times[newest];

        int oldest = newest;
        // Walks back from the newest sample and stops at the first one older than the window.
        for (int i = 1; i < track.Count; i++)
        {
            int at = (newest - i + TrackSamples) % TrackSamples;
            if (now - track.Times[at] > TrackWindow)
            {
                break;
            }
            oldest = at;
        }

        float seconds = now - track.Times[oldest];
        // Spans under 50 ms would magnify jitter, so they give no velocity at all.
        if (seconds < 0.05f)
        {
            return Vector3.zero;
        }

        return Measured(
            track.Positions[oldest],
            track.Positions[newest],
            seconds,
            Walking(target)
        );
    }

    // The displacement between two samples, as the velocity it was made at. A walker's vertical
    // component is its own stride through the ground rather than an intended rise or fall.
    internal static Vector3 Measured(Vector3 from, Vector3 to, float seconds, bool walking)
    {
        // At least 1 ms, so a zero span cannot divide by zero.
        Vector3 velocity = (to - from) / Mathf.Max(0.001f, seconds);
        if (walking)
        {
            velocity.y = 0f;
        }
        return velocity;
    }

    // A creature that neither flies nor swims walks on the ground.
    internal static bool Walking(Character target) =>
        !target.IsFlying() && !target.IsSwimming();

    // (gravity, drag) for an ammo item, read once from its projectile prefab and kept.
    internal static (float Gravity, float Drag) FlightOf(ItemDrop.ItemData ammo)
    {
        // Cached by the shared item name: two ammo items with the same name share one flight.
        string name = ammo.m_shared.m_name;
        if (Flights.TryGetValue(name, out var known))
        {
            return known;
        }

        GameObject projectile_prefab = ammo.m_shared.m_attack.m_attackProjectile;
        Projectile projectile = projectile_prefab ? projectile_prefab.GetComponent<Projectile>() : null;
        (float, float) flight = projectile
            ? (projectile.m_gravity, projectile.m_drag)
            // Without a projectile component the flight is straight.
            : (0f, 0f);
        Flights[name] = flight;
        return flight;
    }

    internal static bool Turn(Turret turret)
    {
        Character target = turret.m_target;
        if (!target)
        {
            return false;
        }

        // The turret tracks what it is turning towards.
        Watch(turret, target);

        if (
            !turret.HasAmmo()
            || turret.IsCoolingDown()
            || !turret.m_eye
        )
        {
            return false;
        }

        // Remembered on the turret so BoltDamage and Pick see the ammo being fired.
        turret.m_lastAmmo ??= turret.GetAmmoItem();
        ItemDrop.ItemData ammo = turret.m_lastAmmo;
        if (ammo is null)
        {
            return false;
        }

        // Turns towards the led aim point, clamped to the turret's horizontal arc.
        Quaternion point = Quaternion.LookRotation(
            (AimPoint(turret, target, ammo) - turret.m_eye.transform.position).normalized
        );
        Vector3 angles = point.eulerAngles;
        float facing = turret.transform.rotation.eulerAngles.y;
        bool clamped = false;
        if (turret.m_horizontalAngle >= 0f)
        {
            // Yaw relative to the turret's facing, wrapped into -180..180 degrees.
            float y = Mathf.DeltaAngle(0f, angles.y - facing);
            if (Mathf.Abs(y) > turret.m_horizontalAngle)
            {
                point.eulerAngles = new Vector3(
                    angles.x,
                    Mathf.Sign(y) * turret.m_horizontalAngle + facing,
                    angles.z
                );
                clamped = true;
            }
        }

        Transform body = turret.m_turretBody.transform;
        Quaternion turned = Utils.RotateTorwardsSmooth(
            body.rotation,
            point,
            turret.m_lastRotation,
            2f * turret.m_turnRate * Time.fixedDeltaTime,
            turret.m_lookAcceleration,
            turret.m_lookDeacceleration,
            turret.m_lookMinDegreesDelta
        );
        turret.m_lastRotation = body.rotation;
        body.rotation = turret.m_baseBodyRotation * turned;
        turret.m_turretNeck.transform.rotation =
            turret.m_baseNeckRotation
            * Quaternion.Euler(0f, body.rotation.eulerAngles.y, body.rotation.eulerAngles.z);
        // 1 tells the turret it may fire; the aim is only counted as on target within 4 degrees
        // and never while the arc is clamped.
        turret.m_aimDiffToTarget =
            !clamped && Quaternion.Angle(turned, point) <= 4f ? 1f : -1f;
        return true;
    }

    // Runs before the turret's own shot. The eye is pointed along the led aim and the ammo's
    // spread is zeroed for the duration of the shot; AfterShot puts both back.
    internal static bool BeforeShot(Turret turret, out Shot shot)
    {
        shot = null;
        Character target = turret.m_target;
        ItemDrop.ItemData ammo = turret.GetAmmoItem();
        if (!target || ammo is null || !turret.m_eye)
        {
            // Returning true without a shot lets the turret fire in its own way.
            return true;
        }

        Watch(turret, target);

        Transform eye = turret.m_eye.transform;
        Vector3 aim = AimPoint(turret, target, ammo, out float seconds, out Vector3 velocity);

        // Where the target will be when the bolt arrives.
        Vector3 ahead = Ahead(target, velocity, seconds);

        Vector3 clear = aim - eye.position;
        // Too far off the eye's heading: the turret keeps turning instead of firing.
        if (Vector3.Angle(eye.forward, clear) > SteerWithin)
        {
            turret.m_aimDiffToTarget = -1f;
            return false;
        }

        // Where this bolt actually goes, down every turn of its arc.
        if (!ClearFlight(turret, eye.position, aim, ahead, ammo, target))
        {
            Block(turret, target);
            // A zero timer, with the hold from Block, makes the turret look for another target at
            // once.
            turret.m_updateTargetTimer = 0f;
            turret.m_aimDiffToTarget = -1f;
            return false;
        }

        shot = new Shot
        {
            Ammo = ammo.m_shared,
            Spread = ammo.m_shared.m_attack.m_projectileAccuracy,
            Eye = eye.rotation,
        };
        // Zero spread makes the bolt follow the computed arc; AfterShot must always run to restore
        // it, or the ammo's shared data keeps zero spread.
        ammo.m_shared.m_attack.m_projectileAccuracy = 0f;
        eye.rotation = Quaternion.LookRotation(clear);
        return true;
    }

    internal static void AfterShot(Turret turret, Shot shot)
    {
        if (shot is null)
        {
            return;
        }

        if (shot.Ammo is not null)
        {
            // Restored on the shared data, which every item of this ammo uses.
            shot.Ammo.m_attack.m_projectileAccuracy = shot.Spread;
        }

        // The eye is restored only if the turret still exists.
        if (shot.Eye is { } eye && turret && turret.m_eye)
        {
            turret.m_eye.transform.rotation = eye;
        }
    }

    internal sealed class Shot
    {
        // The eye's rotation and the ammo's spread from before the shot.
        internal Quaternion? Eye;
        internal ItemDrop.ItemData.SharedData Ammo;
        internal float Spread;
    }

    internal enum Mood
    {
        Idle,
        Fighting,
        Raiding,
    }
}
