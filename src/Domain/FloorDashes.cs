using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>A ring of dashes around its own transform that follows the floor: the circumference is sampled with one downward raycast every Spacing metres,
/// each sample keeping up to MaxFloors walkable surfaces (terrain or flat-enough pieces), highest first. Each dash covers an arc of the ring and is drawn once
/// per continuous run of one surface inside that arc, clipped to the run and pitched along the surface. The samples are rebuilt whole when the radius changes or
/// the ring moves, otherwise refreshed a slice per frame. Dashes are clones of Prefab parented to the ring, optionally tinted.</summary>
internal sealed class FloorDashes : MonoBehaviour
{
    /// <summary>
    /// Shared by every ring. A ray keeps at most 32 hits, and any beyond that are lost before
    /// sorting.
    /// </summary>
    private static RaycastHit[] Hits = new RaycastHit[32];
    /// <summary>
    /// -1 means the layers are not resolved yet; they are resolved once for all rings.
    /// </summary>
    private static int _terrain = -1;
    private static int _mask;

    // surfaces closer than this below a kept one at the same corner are skipped.
    private const float MinGap = 1.5f;
    // smallest normal y a piece surface needs to count as floor.
    private const float MinUp = 0.75f;
    // surfaces kept per corner.
    private const int MaxFloors = 8;
    // height above the ring the raycasts start from.
    private const float From = 500f;
    // distance along the circumference between corners.
    private const float Spacing = 0.15f;
    // corners re-sampled per frame on a live ring.
    private const int RefreshPerFrame = 250;
    // largest height step a piece surface may take between neighbouring corners and still count as the same floor.
    private const float SameFloor = 0.3f;
    // shortest clipped piece still drawn; also how far the ring may move before it is rebuilt.
    private const float MinPiece = 0.1f;
    // dash length used while the prefab measures no renderer length.
    private const float FallbackLength = 1.5f;

    /// <summary>One walkable surface found at a corner.</summary>
    private struct Surface
    {
        internal float Height;
        internal Vector3 Normal;
        internal bool Terrain;
    }

    /// <summary>One surface carried across consecutive corners.</summary>
    private struct Run
    {
        internal bool Terrain;
        internal int First;
        internal int Last;
        internal float FirstHeight;
        internal float LastHeight;
        internal Vector3 Normal;
    }

    internal GameObject Prefab;
    internal float Radius = 5f;
    internal int Segments = 20;
    /// <summary>How fast the dashes travel around the ring; 0 parks them, a negative value reverses them.</summary>
    internal float Speed = 0.1f;
    /// <summary>Optional color written into the dashes' tintable material properties.</summary>
    internal Color? Tint;

    private readonly List<GameObject> _dashes = new List<GameObject>();
    private float _length = -1f;
    private Vector3 _scale = Vector3.one;
    private Surface[][] _spots = System.Array.Empty<Surface[]>();
    private int[] _counts = System.Array.Empty<int>();
    private float _builtRadius = -1f;
    /// <summary>
    /// Scratch list shared by all rings, filled and read within a single Pieces call.
    /// </summary>
    private static readonly List<Run> Runs = new List<Run>();
    private MaterialPropertyBlock _block;
    private int _used;
    private int _next;
    private Vector3 _builtCenter;

    private void Update()
    {
        if (!Prefab || Segments <= 0 || Radius <= 0f)
        {
            return;
        }

        // resolve the layers once.
        if (_terrain < 0)
        {
            _terrain = LayerMask.NameToLayer("terrain");
            _mask = LayerMask.GetMask("terrain", "piece");
        }

        Vector3 center = transform.position;
        // rebuild on a radius change or when the ring has moved; otherwise refresh a slice of the corners.
        if (_spots.Length == 0 || !Mathf.Approximately(_builtRadius, Radius) || Utils.DistanceXZ(_builtCenter, center) > MinPiece)
        {
            Build(center);
        }
        else
        {
            Refresh(center);
        }

        float length = Length();
        // With no measured length, dashes use 1.5 m spans and keep the prefab's own scale.
        float full = length > 0f ? length : FallbackLength;
        _used = 0;
        // Dashes are spaced evenly by angle. The offset is in radians, so Speed 0.1 turns them 0.1
        // rad a second, which is 0.5 m/s on a 5 m ring.
        float step = 2f * Mathf.PI / Segments;
        float offset = Time.time * Speed;
        for (int segment = 0; segment < Segments; segment++)
        {
            // Angle times Radius gives the dash centre's distance along the circumference.
            // Example: 20 segments on a 5 m ring sit 1.57 m apart. The value grows without bound,
            // and Pieces wraps it onto corners.
            float center2 = (segment * step + offset) * Radius;
            Pieces(center, center2 - full * 0.5f, center2 + full * 0.5f, full, length > 0f);
        }

        // Pooled dashes not placed this frame are hidden, not destroyed.
        for (int extra = _used; extra < _dashes.Count; extra++)
        {
            if (_dashes[extra] && _dashes[extra].activeSelf)
            {
                _dashes[extra].SetActive(false);
            }
        }
    }

    /// <summary>Samples every corner of the ring for the current radius and center.</summary>
    private void Build(Vector3 center)
    {
        // one corner every Spacing metres of circumference, at least 16.
        int corners = Mathf.Max(16, Mathf.CeilToInt(2f * Mathf.PI * Radius / Spacing));
        // Radius 5 gives ceil(31.42 / 0.15) = 210 corners.
        _spots = new Surface[corners][];
        _counts = new int[corners];
        for (int corner = 0; corner < corners; corner++)
        {
            _spots[corner] = new Surface[MaxFloors];
            Look(center, corner);
        }

        _builtRadius = Radius;
        _builtCenter = center;
        _next = 0;
    }

    /// <summary>Re-samples at most RefreshPerFrame corners, continuing round the ring from where the last frame stopped.</summary>
    private void Refresh(Vector3 center)
    {
        int corners = _spots.Length;
        // A ring of up to 250 corners, a radius of about 5.9 m, is fully re-sampled every frame.
        for (int looked = 0; looked < RefreshPerFrame && looked < corners; looked++)
        {
            Look(center, _next);
            _next = (_next + 1) % corners;
        }
    }

    /// <summary>One ray down at a corner; hits sorted highest first, and a corner keeps at most MaxFloors surfaces, skipping rigidbodies, steep pieces and anything closer than MinGap below a kept surface.</summary>
    private void Look(Vector3 center, int bucket)
    {
        Vector3 corner = Point(center, bucket * Spacing);
        // Rays start 500 m above the ring's height and reach 1000 m, covering 500 m above and
        // below it.
        int hit = Physics.RaycastNonAlloc(corner + Vector3.up * From, Vector3.down, Hits, 1000f, _mask);
        // insertion sort by descending height: n is a few hits at most.
        for (int i = 1; i < hit; i++)
        {
            RaycastHit item = Hits[i];
            int j = i - 1;
            while (j >= 0 && Hits[j].point.y < item.point.y)
            {
                Hits[j + 1] = Hits[j];
                j--;
            }

            Hits[j + 1] = item;
        }

        Surface[] slot = _spots[bucket];
        int count = 0;
        // Infinity makes the first surface always pass the gap test.
        float last = float.PositiveInfinity;
        for (int i = 0; i < hit && count < MaxFloors; i++)
        {
            RaycastHit d = Hits[i];
            // Colliders on rigidbodies never count as floor.
            if (!d.collider || d.collider.attachedRigidbody)
            {
                continue;
            }

            bool terrain = d.collider.gameObject.layer == _terrain;
            // Terrain counts at any slope; pieces need a normal y of at least 0.75.
            if (!terrain && d.normal.y < MinUp)
            {
                continue;
            }

            // The gap is measured from the last kept surface: with 10.0 kept, a hit at 9.0 is
            // skipped and one at 8.4 is kept.
            if (last - d.point.y < MinGap)
            {
                continue;
            }

            last = d.point.y;
            slot[count++] = new Surface { Height = d.point.y, Normal = d.normal, Terrain = terrain };
        }

        _counts[bucket] = count;
    }

    /// <summary>Draws one dash spanning from..to along the circumference: the corners in that span are joined into runs of one surface, and each run long enough gets a piece clipped to it, placed at its interpolated height.</summary>
    private void Pieces(Vector3 center, float from, float to, float full, bool scaled)
    {
        int corners = _spots.Length;
        // whole laps are removed so the span starts on the first lap and corner positions do not drift.
        float circumference = 2f * Mathf.PI * Radius;
        float lap = Mathf.Floor(from / circumference) * circumference;
        from -= lap;
        to -= lap;
        // end can run past the last corner.
        int start = Mathf.FloorToInt(from / Spacing);
        int end = Mathf.CeilToInt(to / Spacing);
        Runs.Clear();
        for (int bucket = start; bucket <= end; bucket++)
        {
            // Maps any bucket onto 0..corners-1, for example corners to 0. Runs keep the
            // unwrapped numbers, so they stay continuous across the seam.
            int corner = ((bucket % corners) + corners) % corners;
            Surface[] slot = _spots[corner];
            int count = _counts[corner];
            for (int i = 0; i < count; i++)
            {
                Surface found = slot[i];
                // A run is extended at most once per corner. Once extended, its Last is this
                // bucket, which no later surface at the same corner can match.
                int on = Continues(found, bucket);
                if (on >= 0)
                {
                    Run run = Runs[on];
                    run.Last = bucket;
                    run.LastHeight = found.Height;
                    Runs[on] = run;
                }
                else
                {
                    Runs.Add(new Run { Terrain = found.Terrain, First = bucket, Last = bucket, FirstHeight = found.Height, LastHeight = found.Height, Normal = found.Normal });
                }
            }
        }

        foreach (Run run in Runs)
        {
            // Each corner owns half a Spacing on either side. A run over corners 10 to 13 covers
            // 1.425 to 2.025 m before clipping to the dash span.
            float clipFrom = Mathf.Max(from, (run.First - 0.5f) * Spacing);
            float clipTo = Mathf.Min(to, (run.Last + 0.5f) * Spacing);
            if (clipTo - clipFrom < MinPiece)
            {
                continue;
            }

            float u = (clipFrom + clipTo) * 0.5f;
            float runSpan = (run.Last - run.First) * Spacing;
            // A one-corner run has no span and uses its single height.
            float t = runSpan > 0f ? Mathf.Clamp01((u - run.First * Spacing) / runSpan) : 0f;
            Vector3 hit = Point(center, u);
            hit.y = Mathf.Lerp(run.FirstHeight, run.LastHeight, t);
            float angle = u / Radius;
            // Tangent of Point in the direction of growing distance.
            Vector3 along = new Vector3(Mathf.Cos(angle), 0f, -Mathf.Sin(angle));
            // share is the clipped part of a full dash: a 1.5 m dash clipped to 0.6 m gets 0.4 of
            // the prefab's z scale.
            Place(hit, along, run.Normal, scaled ? (clipTo - clipFrom) / full : 1f, scaled);
        }
    }

    /// <summary>Which run ending at corner k - 1 the surface continues: the nearest in height of the same kind; a piece surface may step at most SameFloor, terrain any amount.</summary>
    private static int Continues(Surface surface, int k)
    {
        int best = -1;
        float score = float.MaxValue;
        for (int i = 0; i < Runs.Count; i++)
        {
            Run run = Runs[i];
            if (run.Last != k - 1 || run.Terrain != surface.Terrain)
            {
                continue;
            }

            // Piece floors more than 0.3 m apart stay separate runs, while terrain runs follow any
            // step.
            float delta = Mathf.Abs(surface.Height - run.LastHeight);
            if (!surface.Terrain && delta > SameFloor)
            {
                continue;
            }

            if (delta < score)
            {
                score = delta;
                best = i;
            }
        }

        return best;
    }

    /// <summary>Ring position at a distance along the circumference.</summary>
    private Vector3 Point(Vector3 center, float distance)
    {
        float angle = distance / Radius;
        // Distance 0 lies on +z from the centre, and growing distance turns toward +x.
        return center + new Vector3(Mathf.Sin(angle) * Radius, 0f, Mathf.Cos(angle) * Radius);
    }

    private float Length()
    {
        if (_length >= 0f)
        {
            return _length;
        }

        // Measured once per ring together with the prefab's scale. A Prefab assigned later keeps
        // the first measurement.
        _scale = Prefab.transform.localScale;
        // measure a throwaway instance of the prefab.
        GameObject probe = Object.Instantiate(Prefab, Vector3.zero, Quaternion.identity);
        float max = 0f;
        foreach (Renderer part in probe.GetComponentsInChildren<Renderer>(true))
        {
            // At identity rotation, the z size of the world bounds is the dash's length along its
            // forward axis, the axis Place aims along the ring.
            max = Mathf.Max(max, part.bounds.size.z);
        }

        Object.Destroy(probe);
        _length = max;
        return max;
    }

    /// <summary>A clone of the prefab parented to the ring, its renderers tinted through a property block when Tint is set.</summary>
    private GameObject NewDash(Vector3 at)
    {
        GameObject dash = Object.Instantiate(Prefab, at, Quaternion.identity, transform);
        // Tint is applied only when a dash is cloned; changing it later leaves existing dashes as
        // they are.
        UnityEngine.Color? tint = Tint;
        if (!tint.HasValue)
        {
            return dash;
        }

        UnityEngine.Color color = tint.GetValueOrDefault();
        _block ??= new MaterialPropertyBlock();
        foreach (Renderer part in dash.GetComponentsInChildren<Renderer>(true))
        {
            Material material = part.sharedMaterial;
            if (!material)
            {
                continue;
            }

            // Existing per-renderer overrides are read in first and kept.
            part.GetPropertyBlock(_block);
            foreach (string property in KinshipFx.TintProperties)
            {
                if (material.HasProperty(property))
                {
                    // An emission whose brightest component is 2 gets the tint doubled; below 1,
                    // it gets the tint as is.
                    Color underlying = material.GetColor(property);
                    // emission keeps the material's brightness; other colors keep their own alpha.
                    _block.SetColor(property, property == "_EmissionColor" ? color * Mathf.Max(1f, underlying.maxColorComponent) : new Color(color.r, color.g, color.b, underlying.a));
                }
            }

            part.SetPropertyBlock(_block);
            // Cleared so values do not carry into the next renderer.
            _block.Clear();
        }

        return dash;
    }

    /// <summary>Places the next pooled dash, cloning a new one when the pool runs out or a clone was destroyed.</summary>
    private void Place(Vector3 at, Vector3 along, Vector3 normal, float share, bool scaled)
    {
        if (_used == _dashes.Count)
        {
            _dashes.Add(NewDash(at));
        }

        GameObject dash = _dashes[_used++];
        if (!dash)
        {
            // A clone destroyed elsewhere is replaced in the same pool slot.
            dash = _dashes[_used - 1] = NewDash(at);
        }

        if (!dash.activeSelf)
        {
            dash.SetActive(true);
        }

        // Projecting onto the surface plane pitches the dash along slopes.
        Vector3 level = Vector3.ProjectOnPlane(along, normal);
        // When the tangent lies nearly along the normal the projection is near zero, and the flat
        // tangent is used instead.
        dash.transform.SetPositionAndRotation(at, Quaternion.LookRotation(level.sqrMagnitude > 0.001f ? level : along, Vector3.up));
        if (scaled)
        {
            // z alone follows the clipping; x and y keep the prefab's scale.
            dash.transform.localScale = new Vector3(_scale.x, _scale.y, _scale.z * share);
        }
    }
}
