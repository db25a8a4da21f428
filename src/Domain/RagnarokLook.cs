using System;
using LanleRel.TempestRite.Common;
using UnityEngine;
using UnityEngine.UI;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The Ragnarök boss's own look: a tint that deepens with its stars, a
    /// red point light, and a row of stars after its name on the HUD. That
    /// way the hunter can read that it is one of the rite's bosses, and how
    /// strong it is.
    ///
    /// The number is read off the boss's own network object
    /// (`IncursionArena.BossStars`), so every peer sees the same. The HUD
    /// stars are copies of the image the game shows in its "level_2" slot.
    ///
    /// The light casts no shadows.
    /// </summary>
    internal static class RagnarokLook
    {
        private const string Feature = "Ragnarök Rite boss look";

        private const float Interval = 0.5f;
        private const int MostTinted = 7;
        private const float StarSize = 0.9f;
        private const float StarGap = 0.15f;

        private static float _next;

        // Read off the boss's own network object, so anyone in range reads
        // it the same way.
        internal static int StarsOf(Character character)
        {
            if (!character || !IncursionArena.IsRagnarokBoss(character)) return 0;
            // A missing or negative value counts as zero stars, so a marked boss without stars
            // gets no decoration.
            return Math.Max(0, character.m_nview.GetZDO().GetInt(IncursionArena.BossStars));
        }

        internal static void Update()
        {
            // This is throttled to twice a second, since it walks every character.
            if (PatchGuard.IsDisabled(Feature) || IncursionArena.Kind != WeatherKind.Ragnarok || Time.time < _next) return;
            _next = Time.time + Interval;

            try
            {
                foreach (var character in Character.GetAllCharacters())
                {
                    if (!character || character.IsDead()) continue;
                    var stars = StarsOf(character);
                    if (stars > 0) Decorate(character, stars);
                }
            }
            catch (Exception error)
            {
                PatchGuard.Fail(Feature, error);
            }
        }

        // Tinted further with each star, up to MostTinted. Each boss also
        // gets one red point light, made once and kept, whose strength grows
        // with its stars.
        private static readonly Vector3 TintPerStar = new Vector3(0f, 0.05f, -0.04f);

        private static void Decorate(Character boss, int stars)
        {
            // The tint is reapplied on every pass, so the number given to HoardBaneArena.Tint is
            // the whole tint, not a step. Past seven stars it stops growing.
            HoardBaneArena.Tint(boss, TintPerStar * Math.Min(stars, MostTinted));
            // The light is made only once. An existing glow is not retuned if the stars change
            // later.
            if (boss.transform.Find(GlowName)) return;

            var glow = new GameObject(GlowName);
            glow.transform.SetParent(boss.transform, false);
            glow.transform.localPosition = Vector3.up * Mathf.Max(1f, boss.GetHeight() * 0.6f);

            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.12f, 0.08f);
            light.range = Mathf.Clamp(boss.GetHeight() * 2.5f, 4f, 12f);
            // For example, one star gives 1.0 and five or more stars give the cap of 2.
            light.intensity = Mathf.Min(0.8f + 0.2f * stars, 2f);
            light.shadows = LightShadows.None;
        }

        // ---- the stars, on the HUD next to the name -------------------------------

        // The glow's child name, so it is made only once.
        private const string GlowName = "TempestRite_RagnarokGlow";

        // Placed as children of the boss's name label (`EnemyHud.HudData.m_name`),
        // straight after the name. Each is found again by its own name, so
        // it is made only once.
        private const string StarName = "TempestRite_RagnarokStar";

        internal static void ShowStars(EnemyHud hud, EnemyHud.HudData data, int stars)
        {
            var name = data.m_name;
            if (!name || stars <= 0) return;

            var source = StarSource(hud);
            if (!source) return;

            // A little under the text's height, in the source image's own
            // proportions.
            var size = Mathf.Max(8f, name.fontSize * StarSize);
            // The width keeps the source's aspect ratio. A zero-height rect falls back to a
            // square.
            var width = source.rect.height > 0f ? size * source.rect.width / source.rect.height : size;
            var end = name.textBounds;
            // When the text has no bounds yet, the marks start from the label's origin.
            var right = end.size.x > 0f ? end.max.x : 0f;
            var middle = end.size.y > 0f ? end.center.y : 0f;

            for (var index = 0; index < stars; index++)
            {
                var markName = StarName + index;
                var existing = name.transform.Find(markName);
                RectTransform mark;
                if (!existing)
                {
                    mark = UnityEngine.Object.Instantiate(source, name.transform, false);
                    mark.name = markName;

                    // A copy carries the source's own anchors and pivot. The
                    // mark is laid out by hand from the text's centre line,
                    // so it is pinned to the middle instead.
                    mark.pivot = mark.anchorMin = mark.anchorMax = new Vector2(0.5f, 0.5f);

                    // Only ever visual: a click must not land on the
                    // decoration floating over the name.
                    foreach (var graphic in mark.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
                }
                else
                {
                    mark = (RectTransform)existing;
                }

                mark.sizeDelta = new Vector2(width, size);
                // The copy's own scale is undone, so the size set above is
                // what shows.
                mark.localScale = Vector3.one;
                // For example, with a width of 10 the first star's centre sits at right + 1.5 + 5,
                // and each further star sits 11.5 further along.
                mark.localPosition = new Vector3(right + width * StarGap + width * (0.5f + index * (1f + StarGap)), middle, 0f);
                // Marks are only ever activated. Marks with a higher index from an earlier, larger
                // count stay shown.
                mark.gameObject.SetActive(true);
            }
        }

        // The image in the HUD's "level_2" slot, or the slot itself when it
        // is the image.
        private static RectTransform StarSource(EnemyHud hud)
        {
            if (!hud.m_baseHud) return null;
            var slot = hud.m_baseHud.transform.Find("level_2");
            if (!slot) return null;

            foreach (Transform child in slot)
                if (child is RectTransform icon && child.GetComponent<Image>()) return icon;
            return slot.GetComponent<Image>() ? slot as RectTransform : null;
        }
    }
}
