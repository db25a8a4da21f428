/*
 * Shows the local player a preview of an incursion arena, either at the active ley-survey weather
 * or at a timed glimpse started by Glimpse, while the player is within the arena radius plus ten
 * metres. Update guards Run, which first lets KeepGlimpse expire or extend the glimpse status,
 * then picks a site and calls Show or Hide. Show rebuilds the red edge, sheet and holder whenever
 * the site or radius changes, and rescans every two seconds; every third scan also checks water
 * and the room behind the arena. Mark, MarkRoom and Report then turn the shared Findings and Room
 * into beams, rings and tooltip text. The static fields _showing, _center, _radius and
 * _outsideSince tie Show, Hide, StillThere and RiteShowsHere together, so a site stays shown for
 * five seconds after the player walks out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using WeatherKind = LanleRel.TempestRite.Settings.WeatherKind;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The pre-arrival look at an incursion site: a red pulse at the rim, a
/// shimmering sheet over the site, a beam up from anything in the footprint,
/// and rings where the room behind the arena is too tight. Shown while the
/// rite or a glimpse of a site is near.
/// </summary>
internal static class LeySurvey
{
    /// <summary>
    /// Key passed to PatchGuard: when it is disabled, Glimpse and Update return at once, and
    /// failures in either are reported under it.
    /// </summary>
    private const string Feature = "Ley-Survey";

    /// <summary>
    /// Set by Glimpse and cleared by EndGlimpse or Dismiss; while set, Run may show _glimpseAt and
    /// KeepGlimpse keeps the status countdown.
    /// </summary>
    private static bool _glimpse;
    private static Vector3 _glimpseAt;
    private static float _glimpseSeconds;
    /// <summary>
    /// Absolute Time.time deadline, while _glimpseSeconds keeps the full length so the status bar
    /// can be rebuilt from the time left.
    /// </summary>
    private static float _glimpseEnd;
    private static StatusEffect _effect;
    /// <summary>
    /// Built from the same string AddStatus gives the effect's name; all lookups and the removal in
    /// EndGlimpse go through this hash.
    /// </summary>
    private static readonly int GlimpseHash = "SE_TempestRite_ArenaPreview".GetStableHashCode();
    /// <summary>
    /// When this is not None and its ZDO can no longer be found, KeepGlimpse ends the glimpse; None
    /// skips that test.
    /// </summary>
    private static ZDOID _glimpseObliterator = ZDOID.None;
    /// <summary>
    /// -1 while the player is inside the glimpse area, otherwise the Time.time at which they left
    /// it.
    /// </summary>
    private static float _glimpseOutsideSince = -1f;

    /// <summary>
    /// Seconds a site stays shown after the player leaves range, used both for the visuals in Run
    /// and for the glimpse status in KeepGlimpse.
    /// </summary>
    internal const float LeaveGrace = 5f;
    /// <summary>
    /// -1 while the player is in range or nothing is shown; Hide resets it.
    /// </summary>
    private static float _outsideSince = -1f;

    internal static void ClearSession()
    {
        // Update also calls this after a failure, so no partly built preview or stale status is
        // left behind.
        Hide();
        EndGlimpse();
    }

    /// <summary>Previews an incursion site for a limited time.</summary>
    internal static void Glimpse(WeatherKind kind, Vector3 center)
    {
        // Kinds that are not incursions are ignored without any error.
        if (PatchGuard.IsDisabled(Feature) || !WeatherKinds.IsIncursion(kind)) return;
        try
        {
            float seconds = PluginConfig.LeySurveyRefusedSeconds.Value;
            Player me = Player.m_localPlayer;
            // A configured length of zero or less turns glimpses off.
            if (seconds <= 0f || !me || me.IsDead()) return;
            _glimpse = true;
            _glimpseAt = center;
            _glimpseObliterator = DomainAnchors.FindObliterator(center);
            _glimpseOutsideSince = -1f;
            _glimpseSeconds = seconds;
            _glimpseEnd = Time.time + seconds;
            // Forces the next Show to scan at once even when the site is unchanged and the
            // two-second wait has not passed.
            _nextScan = 0f;
            AddStatus(me, seconds);
        }
        catch (Exception error) { PatchGuard.Fail(Feature, error); }
    }

    internal static void Dismiss()
    {
        // Only the flag is cleared: Run stops offering the glimpse site and KeepGlimpse returns
        // early, but the status effect is not removed here.
        _glimpse = false;
    }

    /// <summary>A rite that ends the survey also ends the preview.</summary>
    internal static void Performed(WeatherKind kind)
    {
        if (WeatherKinds.EndsSurvey(kind)) EndGlimpse();
    }

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature)) return;
        try { Run(); }
        catch (Exception error) { PatchGuard.Fail(Feature, error); ClearSession(); }
    }

    private static void Run()
    {
        Player me = Player.m_localPlayer;
        // With no usable player or zone system only the visuals are hidden; glimpse state is kept
        // for later.
        if (!me || me.IsDead() || !ZoneSystem.instance)
        {
            Hide();
            return;
        }
        Vector3 here = me.transform.position;
        float radius = PluginConfig.ArenaRadius;
        // Runs before the site is chosen, so a glimpse that ends now is already excluded by the
        // _glimpse test below.
        KeepGlimpse(me, here, radius);

        bool wave = WeatherState.IsActive(WeatherKind.LeySurvey);
        Vector3 waveAt = WeatherState.Position(WeatherKind.LeySurvey);
        bool shownHere = false;
        Vector3 at = Vector3.zero;
        // The live survey wins over a glimpse when both are in range. With a 30 m arena radius, a
        // site counts as here up to 40 m away horizontally.
        if (wave && Utils.DistanceXZ(here, waveAt) <= radius + KeepNear)
        {
            shownHere = true;
            at = waveAt;
        }
        else if (_glimpse && Utils.DistanceXZ(here, _glimpseAt) <= radius + KeepNear)
        {
            shownHere = true;
            at = _glimpseAt;
        }

        // Grace: nothing is in range, but the shown site is still the survey's or the glimpse's,
        // so it is redrawn at its old centre and radius. Leaving at t=100 keeps it until t=105; at
        // t=105.1 the code falls through to Hide.
        if (shownHere) _outsideSince = -1f;
        else if (_showing && StillThere(wave, waveAt))
        {
            if (_outsideSince < 0f) _outsideSince = Time.time;
            if (Time.time - _outsideSince <= LeaveGrace)
            {
                Show(_center, _radius);
                return;
            }
        }

        if (!shownHere)
        {
            Hide();
            return;
        }
        // Uses the current configured radius; a changed radius makes Show rebuild.
        Show(at, radius);
    }

    private static bool StillThere(bool wave, Vector3 waveAt)
    {
        // && binds tighter than ||, so either the live survey or the glimpse must sit on the shown
        // centre.
        return wave && Same(waveAt, _center) || _glimpse && Same(_glimpseAt, _center);
    }

    private static bool Same(Vector3 a, Vector3 b)
    {
        // Horizontal distance only, with half a metre of tolerance; height is ignored.
        return Utils.DistanceXZ(a, b) < 0.5f;
    }

    /// <summary>
    /// Whether the rite's arena is shown here, with the seconds left of the fade
    /// after leaving it.
    /// </summary>
    internal static bool RiteShowsHere(out float fadeLeft)
    {
        // -1 means no fade is running: the player is in range or nothing is fading.
        fadeLeft = -1f;
        Player me = Player.m_localPlayer;
        if (!me) return false;
        Vector3 waveAt = WeatherState.Position(WeatherKind.LeySurvey);
        if (Utils.DistanceXZ(me.transform.position, waveAt)
            <= PluginConfig.ArenaRadius + KeepNear) return true;
        // A fade counts only after the grace clock started and while the shown site is the
        // survey's.
        if (!_showing || _outsideSince < 0f || !Same(waveAt, _center)) return false;
        // Left two seconds ago gives 5 - 2 = 3 seconds left.
        fadeLeft = LeaveGrace - (Time.time - _outsideSince);
        return fadeLeft > 0f;
    }

    private static void KeepGlimpse(Player me, Vector3 at, float radius)
    {
        if (!_glimpse) return;
        StatusEffect status = me.GetSEMan().GetStatusEffect(GlimpseHash);
        float left = _glimpseEnd - Time.time;
        // The glimpse ends when its status was removed, its time ran out, an arena is already
        // running, or the tracked obliterator's ZDO has vanished; without a ZDOMan that last test
        // is skipped.
        bool gone = !status || left <= 0f || IncursionArena.Kind != 0
            || !_glimpseObliterator.IsNone()
                && ZDOMan.instance != null
                && ZDOMan.instance.GetZDO(_glimpseObliterator) == null;
        if (!gone)
        {
            // Inside: the status shows the real countdown. A 60 s glimpse with 45 s left gets ttl
            // 60 and time 15.
            if (Utils.DistanceXZ(at, _glimpseAt) <= radius + KeepNear)
            {
                _glimpseOutsideSince = -1f;
                status.m_ttl = _glimpseSeconds;
                status.m_time = _glimpseSeconds - left;
            }
            else
            {
                // Outside: the status shows the grace countdown, cut short by the glimpse's own
                // time left. Out for 2 s with 45 s left gives stick 3 and time 2 of 5; with only 1
                // s left, time becomes 4.
                if (_glimpseOutsideSince < 0f) _glimpseOutsideSince = Time.time;
                float stick = LeaveGrace - (Time.time - _glimpseOutsideSince);
                gone = stick <= 0f;
                status.m_ttl = LeaveGrace;
                status.m_time = LeaveGrace - Mathf.Clamp(Mathf.Min(stick, left), 0f, LeaveGrace);
            }
        }
        if (gone) { EndGlimpse(); return; }
        // The findings go into the tooltip only once a scan exists for this glimpse's own site.
        if (_scanned && Same(_center, _glimpseAt))
            status.m_tooltip = Constants.Messages.StatusTooltipArenaPreview + Report();
    }

    private static void EndGlimpse()
    {
        _glimpse = false;
        _glimpseObliterator = ZDOID.None;
        Player me = Player.m_localPlayer;
        // Removal goes through StatusCommands.RemoveQuietly only when the effect is present.
        if (me && me.GetSEMan().GetStatusEffect(GlimpseHash))
            StatusCommands.RemoveQuietly(me.GetSEMan(), GlimpseHash);
    }

    private static void AddStatus(Player me, float seconds)
    {
        // Created once and reused by every glimpse; HideAndDontSave keeps it out of scenes and
        // saves.
        if (!_effect)
        {
            _effect = ScriptableObject.CreateInstance<StatusEffect>();
            _effect.name = "SE_TempestRite_ArenaPreview";
            _effect.hideFlags = HideFlags.HideAndDontSave;
        }
        _effect.m_name = Constants.Messages.ArenaPreviewName;
        _effect.m_icon = WeatherIcons.BloodGrounds();
        SEMan seMan = me.GetSEMan();
        StatusEffect status = seMan.GetStatusEffect(GlimpseHash);
        // An existing status is reused, so a repeated glimpse restarts its countdown from zero
        // instead of adding a second effect.
        if (!status) status = seMan.AddStatusEffect(_effect, true);
        // If adding fails, nothing more is set, and KeepGlimpse ends the glimpse on its next pass
        // because the status is missing.
        if (!status) return;
        status.m_icon = _effect.m_icon;
        status.m_ttl = seconds;
        status.m_time = 0f;
        status.m_tooltip = Constants.Messages.StatusTooltipArenaPreview;
    }

    /// <summary>
    /// Metres added to the arena radius for every in-range test.
    /// </summary>
    private const float KeepNear = 10f;
    private const float ScanInterval = 2f;
    /// <summary>
    /// Scans 0, 3, 6 and so on also check water and the room; at two seconds per scan, that is
    /// every six seconds.
    /// </summary>
    private const int WaterEvery = 3;
    /// <summary>
    /// How long hostiles stay outlined after each scan; at 3.5 s, each two-second rescan renews it
    /// before it lapses.
    /// </summary>
    private const float OutlineSeconds = 3.5f;

    private static readonly Color Red = new(1f, 0.22f, 0.18f);
    private static readonly Color Orange = new(1f, 0.5f, 0.1f);

    private static bool _showing;
    private static Vector3 _center;
    private static float _radius;
    private static float _nextScan;
    private static int _scans;
    /// <summary>
    /// False until the first scan after a reset; Report returns an empty string until then.
    /// </summary>
    private static bool _scanned;

    /// <summary>
    /// One instance, refilled by every Survey call and read by Mark and Report.
    /// </summary>
    private static readonly IncursionSite.Findings Findings = new();

    internal static string Report()
    {
        if (!_scanned) return string.Empty;
        // Both the site and the room must be clear for the single all-clear line.
        if (Findings.Clear && Room.Clear)
            return "\n\n" + Constants.Messages.LeySurveyClear;
        List<string> blocked = new();
        if (Findings.Raid) blocked.Add(Constants.Messages.IncursionSiteRaid);
        if (Findings.BossFight) blocked.Add(Constants.Messages.LeySurveyBossFight);
        Dictionary<string, int> counts = new();
        // Each blocker name is listed once, in first-seen order, and counted. Blockers A, B, A
        // become "A (2), B".
        foreach (IncursionSite.Blocker blocker in Findings.Blockers)
        {
            counts.TryGetValue(blocker.What, out int seen);
            if (seen == 0) blocked.Add(blocker.What);
            counts[blocker.What] = seen + 1;
        }
        for (int i = 0; i < blocked.Count; i++)
            if (counts.TryGetValue(blocked[i], out int seen) && seen > 1)
                blocked[i] += $" ({seen})";
        if (Findings.Hostiles.Count > 0)
            blocked.Add(string.Format(Constants.Messages.LeySurveyHostiles, Findings.Hostiles.Count));
        if (Findings.Wet) blocked.Add(Constants.Messages.LeySurveyWater);
        StringBuilder line = new("\n\n");
        if (blocked.Count > 0)
            line.Append(string.Format(Constants.Messages.LeySurveyBlocked,
                string.Join(", ", blocked)));
        // Lists each incursion kind whose room check failed; the newline separates it from the
        // blocked line when both are present.
        if (!Room.Clear)
        {
            List<string> cramped = new();
            if (!Room.Crimson) cramped.Add(WeatherKinds.Name(WeatherKind.Crimson));
            if (!Room.Ragnarok) cramped.Add(WeatherKinds.Name(WeatherKind.Ragnarok));
            if (!Room.HoardBane) cramped.Add(WeatherKinds.Name(WeatherKind.HoardBane));
            if (blocked.Count > 0) line.Append('\n');
            line.Append(string.Format(Constants.Messages.LeySurveyCramped,
                string.Join(", ", cramped)));
        }
        return line.ToString();
    }

    private static void Show(Vector3 center, float radius)
    {
        // Rebuilds when nothing is shown, the centre moved half a metre or more, or the radius
        // changed.
        bool reset = !_showing || !Same(center, _center)
            || !Mathf.Approximately(radius, _radius);
        if (reset)
        {
            // Hide destroys the old holder with its beams and rings before the new one is built.
            Hide();
            _showing = true;
            _center = center;
            _radius = radius;
            _scans = 0;
            _scanned = false;
            _nextScan = 0f;
            Build();
        }
        // The edge is passed to DomainVisuals.Keep on every call, whether or not a scan is due.
        if (_edge != null) DomainVisuals.Keep(_edge);
        if (Time.time < _nextScan) return;
        _nextScan = Time.time + ScanInterval;
        // Taken before _scans grows, so the first scan after a reset (scan 0) includes water and
        // the room.
        bool water = _scans % WaterEvery == 0;
        IncursionSite.Survey(center, radius, Findings, water);
        // The room costs room-many colliders, so it is counted with the slow
        // checks rather than with the two-second sweep.
        if (water) { ArenaRoom.Look(center, Room); MarkRoom(); }
        _scans++;
        _scanned = true;
        Mark();
        // Hostiles found by this scan are outlined for OutlineSeconds.
        PingMarkLink.Highlight(Findings.Hostiles, OutlineSeconds);
    }

    private static void Hide()
    {
        _showing = false;
        _scanned = false;
        // Cleared so a later Show starts a fresh grace period.
        _outsideSince = -1f;
        DomainVisuals.Remove(_edge);
        _edge = null;
        // Destroying the holder takes the sheet, beams and rings with it; the lists are emptied
        // after.
        if (_root) UnityEngine.Object.Destroy(_root);
        _root = null;
        _sheet = null;
        Beams.Clear();
        Spots.Clear();
    }

    /// <summary>
    /// The edge is made even when no material exists; the sheet needs the material.
    /// </summary>
    private static void Build()
    {
        _root = new GameObject("TempestRite_LeySurvey");
        _root.transform.position = _center;
        _edge = DomainVisuals.ColorEdge(_center, _radius, Red);
        Material material = Material();
        if (!material) return;
        _sheet = new GameObject("Sheet");
        _sheet.transform.SetParent(_root.transform, false);
        // Placed at the water level plus SheetLift under the centre, not at terrain height.
        _sheet.transform.position = new Vector3(_center.x,
            ZoneSystem.instance.m_waterLevel + SheetLift, _center.z);
        // The disc mesh has radius 1, so scaling x and z by the radius gives the arena's size.
        _sheet.transform.localScale = new Vector3(_radius, 1f, _radius);
        _sheet.AddComponent<MeshFilter>().sharedMesh = Disc();
        MeshRenderer renderer = _sheet.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    private static void Mark()
    {
        if (!_root) return;
        // At most 24 beams; further blockers still count in Report but get none.
        int shown = Mathf.Min(Findings.Blockers.Count, MaxBeams);
        while (Beams.Count < shown) Beams.Add(Beam());
        for (int i = 0; i < Beams.Count; i++)
        {
            LineRenderer beam = Beams[i];
            if (!beam) continue;
            beam.enabled = i < shown;
            if (!beam.enabled) continue;
            Vector3 at = Findings.Blockers[i].At;
            // The scan seats everything on the ground, so reading from the
            // ground would charge a beam up a cliff or under a player-built deck.
            float ground = ZoneSystem.instance.GetSolidHeight(at, out float surface, 1000)
                ? surface : at.y;
            // A blocker at y 250 over ground at 120 is more than 100 above it, so its beam starts
            // at 120; otherwise it starts at the blocker's own height.
            float baseY = at.y > ground + HighAbove ? ground : at.y; // a high one starts on the ground under it
            beam.SetPosition(0, new Vector3(at.x, baseY, at.z));
            beam.SetPosition(1, new Vector3(at.x, baseY + BeamHeight, at.z));
        }
    }

    /// <summary>
    /// What the room behind the arena shows up the way the arena shows up: a
    /// ring where the Bjerghorn would ride, a ring where an Obliterator would,
    /// an upright over the post an Obliterator would stand on, and where the
    /// spire would have gone. Orange on what the Bjerghorn announces first,
    /// red on the rest. One upright per site, not per post: the beam already
    /// says post, and one at a time is a thing to read rather than a lit grid.
    /// </summary>
    private static void MarkRoom()
    {
        // Called only on water scans, when ArenaRoom.Look has just refilled Room.
        if (!_root) return;
        List<(Vector3 at, float radius, Color color)> wanted = new();
        if (!Room.Crimson)
            // What the Bjerghorn announces first: the place a ride would end.
            foreach (Vector3 ride in Room.CrimsonAt)
                wanted.Add((ride, ArenaRoom.Raider.Radius, Orange));
        if (!Room.Ragnarok) BossSpots(wanted);
        if (!Room.HoardBane)
            foreach ((Vector3 at, bool shielded, bool near) in Room.HoardBanePosts)
                wanted.Add((at, near ? ArenaRoom.Boss.Radius : ArenaRoom.Elite.Radius,
                    shielded ? Orange : Red));
        while (Spots.Count < wanted.Count) Spots.Add(Spot());
        for (int i = 0; i < Spots.Count; i++)
        {
            LineRenderer spot = Spots[i];
            if (!spot) continue;
            spot.enabled = i < wanted.Count;
            if (!spot.enabled) continue;
            (Vector3 at, float radius, Color color) = wanted[i];
            // Twenty points around the centre, 0.3 m up; loop closes the ring back to the first
            // point.
            for (int p = 0; p < SpotPoints; p++)
            {
                float angle = p * Mathf.PI * 2f / SpotPoints;
                spot.SetPosition(p, at + new Vector3(Mathf.Cos(angle) * radius, SpotLift,
                    Mathf.Sin(angle) * radius));
            }
            Color fade = new(color.r, color.g, color.b, 0.85f);
            spot.startColor = fade;
            spot.endColor = fade;
        }
    }

    /// <summary>
    /// Where the Harbinger can put itself, shown as one mark per slice of the
    /// spawn ring: the remembered spot in that slice nearest the ring's middle,
    /// drawn orange, or the ring's middle itself in red where none was found.
    /// </summary>
    private static void BossSpots(List<(Vector3 at, float radius, Color color)> wanted)
    {
        // Nothing is drawn while Ragnarok is disabled in the settings.
        if (!PluginConfig.IsEnabled(WeatherKind.Ragnarok)) return;
        (float minRadius, float maxRadius) = RagnarokArena.SpawnRing();
        // A spawn ring of 20 to 40 m gives a middle of 30 m.
        float middle = (minRadius + maxRadius) * 0.5f;
        for (int whole = 0; whole < BossSlices; whole++)
        {
            // Twelve slices of 30° each; each mark aims at its slice's middle, so slice 0 aims at
            // 15°.
            float angle = (whole + 0.5f) * Mathf.PI * 2f / BossSlices;
            Vector3 expected = _center
                + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * middle;
            bool taken = false;
            Vector3 where = expected;
            float nearest = float.MaxValue;
            // Keeps the spot in this slice nearest the expected point; on a tie the first one
            // found stays.
            foreach (Vector3 spot in Room.RagnarokSpots)
            {
                if (Slice(spot) != whole) continue;
                float apart = Utils.DistanceXZ(spot, expected);
                if (apart >= nearest) continue;
                nearest = apart;
                where = spot;
                taken = true;
            }
            // With no remembered spot, the expected point drops to the ground when GroundAt finds
            // it, else keeps the centre's height.
            if (!taken && IncursionArena.GroundAt(expected, out float ground))
                where.y = ground;
            wanted.Add((where, ArenaRoom.Boss.Radius, taken ? Orange : Red));
        }
    }

    private static int Slice(Vector3 spot)
    {
        // Atan2 gives -π to π; Repeat maps that onto 0 to 2π.
        float angle = Mathf.Repeat(Mathf.Atan2(spot.z - _center.z, spot.x - _center.x),
            Mathf.PI * 2f);
        // A spot at 100° gives 100 / 360 × 12 = 3.33, so slice 3; the clamp holds an angle of
        // exactly 2π in slice 11.
        return Mathf.Clamp(Mathf.FloorToInt(angle / (Mathf.PI * 2f) * BossSlices),
            0, BossSlices - 1);
    }

    private static LineRenderer Spot()
    {
        GameObject holder = new("Spot");
        // Parented to the holder so Hide destroys it with everything else.
        holder.transform.SetParent(_root.transform, false);
        LineRenderer line = holder.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.loop = true;
        line.positionCount = SpotPoints;
        line.widthMultiplier = SpotWidth;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        Material material = Material();
        if (material) line.sharedMaterial = material;
        return line;
    }

    private static LineRenderer Beam()
    {
        GameObject holder = new("Beam");
        holder.transform.SetParent(_root.transform, false);
        LineRenderer line = holder.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.widthMultiplier = BeamWidth;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        // Alpha runs from 0.85 at the base to 0 at the top.
        line.startColor = new Color(Red.r, Red.g, Red.b, 0.85f);
        line.endColor = new Color(Red.r, Red.g, Red.b, 0f);
        Material material = Material();
        if (material) line.sharedMaterial = material;
        return line;
    }

    private const float SheetLift = 0.0f;
    private const int SheetSegments = 72;
    private const float BeamHeight = 40f;
    private const float BeamWidth = 0.35f;
    private const int MaxBeams = 24;
    private const float HighAbove = 100f;
    private const int BossSlices = 12;
    private const int SpotPoints = 20;
    private const float SpotLift = 0.3f;
    private const float SpotWidth = 0.08f;

    /// <summary>What the scan says the room behind the arena holds.</summary>
    private static readonly ArenaRoom.Survey Room = new();

    private static readonly List<LineRenderer> Beams = new();
    private static readonly List<LineRenderer> Spots = new();
    private static GameObject _root;
    private static DomainVisuals.ColoredEdge _edge;
    private static GameObject _sheet;
    /// <summary>
    /// Mesh and material are built once and shared; Hide does not destroy them.
    /// </summary>
    private static Mesh _disc;
    private static Material _material;

    private static Mesh Disc()
    {
        if (_disc) return _disc;
        // One centre vertex plus one per rim segment.
        Vector3[] vertices = new Vector3[SheetSegments + 1];
        Color[] colors = new Color[SheetSegments + 1];
        int[] triangles = new int[SheetSegments * 3];
        // Alpha 0.32 at the centre and 0.5 at the rim, so the sheet is stronger toward its edge.
        Color center = new(Red.r, Red.g, Red.b, 0.32f);
        Color rim = new(Red.r, Red.g, Red.b, 0.5f);
        vertices[0] = Vector3.zero;
        colors[0] = center;
        for (int i = 0; i < SheetSegments; i++)
        {
            float angle = i * Mathf.PI * 2f / SheetSegments;
            vertices[i + 1] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            colors[i + 1] = rim;
            triangles[i * 3] = 0;
            // Triangles are (0, i+2, i+1), and the last one wraps to vertex 1: with 72 segments,
            // i=71 gives (0, 1, 72).
            triangles[i * 3 + 1] = i == SheetSegments - 1 ? 1 : i + 2;
            triangles[i * 3 + 2] = i + 1;
        }
        _disc = new Mesh { name = "TempestRite_LeySurveySheet", vertices = vertices,
            colors = colors, triangles = triangles, hideFlags = HideFlags.HideAndDontSave };
        _disc.RecalculateNormals();
        _disc.RecalculateBounds();
        return _disc;
    }

    private static Material Material()
    {
        if (_material) return _material;
        // Without this shader null is returned, and callers skip setting a material.
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader) return null;
        // Queue 3100 draws after Unity's standard transparent queue at 3000.
        _material = new Material(shader)
        {
            name = "TempestRite_LeySurvey",
            renderQueue = 3100,
            hideFlags = HideFlags.HideAndDontSave
        };
        return _material;
    }
}
