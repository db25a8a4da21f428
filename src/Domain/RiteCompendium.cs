/*
 * Builds the codex page that lists the player's known rites, then places each rite's emblem beside
 * its header and can scroll to one rite. BuildText writes every rite header as a link numbered by
 * its position in Targets. UpdateIcons later reads the laid-out text, parses that number back and
 * looks the rite up in Targets, so it relies on Targets still matching the text that was built.
 * Open shows the page and queues a rite in _scrollTo and _scrollFrames. Each later UpdateIcons
 * pass that finds that rite's link calls ScrollTo, which uses up one frame of the count. The
 * emblem Images are pooled in Icons across frames and hidden when unused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanleRel.ChestKit.Common;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LanleRel.TempestRite.Settings.PluginConfig;
using static LanleRel.TempestRite.Settings.Constants;
using static LanleRel.TempestRite.Settings.Constants.CompendiumTexts;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The codex's Known Rites section: rites grouped under their element, each summarised in its own
/// colour. Every rite's header carries a link the icon pass places an emblem beside, and
/// <see cref="Open" /> scrolls the codex to the page of the chosen rite.
/// </summary>
internal static class RiteCompendium
{
  /// <summary>
  /// Argument 0 is the group's colour hex and argument 1 is its display name, shown bold at 120%
  /// size.
  /// </summary>
  private const string GroupHeader = "<size=120%><b><color={0}>{1}</color></b></size>\n";
  /// <summary>
  /// Argument 0 is the rite's index in Targets, which UpdateIcons parses back out of the link id.
  /// The 3.2em indent leaves room on the left for the emblem that Place draws before the header.
  /// Argument 3 is an already formatted Note, so the summary sits inside the same indent.
  /// </summary>
  private const string RiteHeader  = "<indent=3.2em><link=\"tempestrite:{0}\"><b><color={1}>{2}</color></b></link>\n{3}</indent>";

  /// <summary>
  /// Must match the link prefix written by RiteHeader, because UpdateIcons ignores every link that
  /// does not start with it.
  /// </summary>
  private const string LinkPrefix = "tempestrite:";

  // The indent is declared in em and the icons sized from the line height, so both scale with the text.
  private const string IndentEm = "3.2";

  /// <summary>
  /// Emblem diameter as a multiple of the link's line height. For example, a 20-unit line gives a
  /// 42-unit emblem.
  /// </summary>
  private const float IconLines = 2.1f;
  /// <summary>
  /// Space between the emblem's right edge and the header, also in line heights. A 20-unit line
  /// leaves a 7-unit gap.
  /// </summary>
  private const float IconGap   = 0.35f;

  /// <summary>
  /// Grey tint used for intro notes, group notes, rite summaries and the trailing count. Every use
  /// ends with a line break.
  /// </summary>
  private const string Note = "<color=#c9c9c9>{0}</color>\n";

  // The dialog lays the text out after it is set, and a big page settles over several frames: the
  // scroll is repeated for a set number of frames so it tracks the newest layout rather than the first.
  private static readonly List<WeatherKind> Targets  = new();
  /// <summary>
  /// Pool of emblem Images reused from frame to frame. Entries are only added, and dead ones are
  /// pruned at the start of each pass.
  /// </summary>
  private static readonly List<Image>       Icons    = new();
  /// <summary>
  /// Frames of scrolling left. Open sets it and ScrollTo lowers it on each call.
  /// </summary>
  private static          int               _scrollFrames;
  /// <summary>
  /// The rite to scroll to. None means no scroll is pending.
  /// </summary>
  private static          WeatherKind       _scrollTo = WeatherKind.None;

  /// <summary>
  /// ScrollTo clears the target on the call that brings the count to zero, but it still scrolls on
  /// that call. A full count therefore gives ten scroll applications.
  /// </summary>
  private const int ScrollFrames = 10;

  /// <summary>The codex topic the rites are listed under.</summary>
  internal static string Topic => CompendiumTexts.Topic;

  /// <summary>Open the codex at the chosen rite's page, or at the top when none is chosen.</summary>
  internal static void Open(InventoryGui gui, WeatherKind kind)
  {
    // Without the texts dialog or a local player there is nothing to show the page in.
    if (!gui.m_textsDialog || !Player.m_localPlayer)
      return;

    // The dialog is opened before its topic list is searched.
    gui.OnOpenTexts();

    var dialog = gui.m_textsDialog;

    // Linear search by topic. If no entry matches, the dialog stays open on whatever it shows and
    // no scroll is queued.
    for (var i = 0; i < dialog.m_texts.Count; i++)
    {
      if (dialog.m_texts[i].m_topic != Topic)
        continue;

      // The scroll is queued only after the page is shown, so the next UpdateIcons pass sees this
      // page's links.
      dialog.ShowText(i);
      _scrollTo     = kind;
      _scrollFrames = ScrollFrames;
      break;
    }
  }

  /// <summary>
  /// Rebuilds the whole page and refills Targets to match it, so any earlier link numbers stop
  /// being valid.
  /// </summary>
  internal static string BuildText()
  {
    Targets.Clear();

    // Starting capacity for a page holding many rite descriptions, so the buffer grows less often.
    var text = new System.Text.StringBuilder(8192);

    text.Append(Intro).Append("\n\n").Append(Rules).Append("\n\n");

    // Stated in plain words up top so no one leans on an offering that will be refused.
    if (WhoCanChange.Value == WeatherPermission.AdminsOnly)
      text.Append(AdminsOnly).Append("\n\n");

    // Adds a blank line after the note so the learning hint stands apart from the rite list.
    text.AppendFormat(Note, Learning).Append('\n');

    // Known is materialised once, because it is counted, filtered per group and compared against.
    var known    = ObliteratorKeys.Known().ToList();
    // For example, 12 enabled rites with 9 known gives 3, which the trailing note reports as more
    // to find.
    var unlocked = ObliteratorKeys.Enabled().Count() - known.Count;

    // The group loop below still runs, but every group is skipped, so only this message and the
    // trailing note follow.
    if (known.Count == 0)
      text.Append(NoneKnown).Append("\n\n");

    // Groups appear in WeatherKinds.Groups order and rites keep their order from Known. A group
    // with no known rite gets no header and no note.
    foreach (var group in WeatherKinds.Groups)
    {
      var members = known.Where(kind => WeatherKinds.Group(kind) == group).ToList();

      if (members.Count == 0)
        continue;

      text.AppendFormat(GroupHeader, WeatherKinds.GroupColorHex(group), WeatherKinds.GroupName(group));
      text.AppendFormat(Note,        GroupText(group)).Append('\n');

      foreach (var kind in members)
      {
        // Targets.Count is read before the Add below, so the first rite links as tempestrite:0 and
        // the next as tempestrite:1. Swapping the two steps would shift every emblem by one.
        text.AppendFormat(RiteHeader,
                          Targets.Count, WeatherKinds.ColorHex(kind), WeatherKinds.Name(kind),
                          string.Format(Note, Summary(kind)));

        Targets.Add(kind);

        // The detail follows the header's closing indent tag, so it is laid out at the normal
        // margin.
        text.Append(Detail(kind)).Append("\n\n");
      }
    }

    // Exactly one rite left uses the singular text. Two or more use MoreToFind with the count.
    if (unlocked > 0)
      text.AppendFormat(Note, unlocked == 1 ? OneMoreToFind : string.Format(MoreToFind, unlocked));

    return text.ToString();
  }

  /// <summary>Place each rite's emblem beside its codex link, and scroll to the chosen rite.</summary>
  internal static void UpdateIcons(TextsDialog dialog)
  {
    var area  = dialog.m_textArea;
    var title = dialog.m_textAreaTopic;

    // Without the text area or its title label there is no page to decorate. The pool is left
    // untouched in that case.
    if (!area || !title)
      return;

    // Cached across frames, so drop any killed with their window
    Icons.RemoveAll(icon => !icon);

    // Number of pool entries placed in this pass. Every entry from this index on is hidden at the
    // end.
    var used    = 0;
    var ours    = title.text == Topic;

    // Another topic cancels any pending scroll, so returning later does not jump.
    if (!ours)
      _scrollTo = WeatherKind.None;

    if (ours)
    {
      // textInfo holds the most recent layout, so link positions follow the page as it settles.
      var info = area.textInfo;

      if (info != null)
      {
        for (var i = 0; i < info.linkCount; i++)
        {
          var link = info.linkInfo[i];
          var id   = link.GetLinkID();

          // Skips links from other sources, malformed ids, numbers outside the current Targets,
          // and links with no visible characters.
          if (id == null ||
              !id.StartsWith(LinkPrefix, StringComparison.Ordinal) ||
              !int.TryParse(id.Substring(LinkPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ||
              index < 0 || index >= Targets.Count ||
              !TryGetBounds(info, link, out var min, out var max))
            continue;

          // A rite without a sprite gets no emblem. Because of the continue, it is also never
          // scrolled to.
          var sprite = WeatherIcons.For(Targets[index]);

          if (!sprite)
            continue;

          // The pool grows only when this pass needs more emblems than it has ever had.
          while (Icons.Count <= used)
            Icons.Add(CreateIcon(area));

          // Emblems are handed out in link order, so the same pool entry tends to stay with the
          // same rite from frame to frame.
          Place(Icons[used++], sprite, min, max);

          // Scrolls every frame while the rite is the target, using its bounds from the current
          // layout.
          if (Targets[index] == _scrollTo)
            ScrollTo(area, min, max);
        }
      }
    }

    // When the page is not the rites topic, used is 0, so every pooled emblem is hidden.
    for (var i = used; i < Icons.Count; i++)
    {
      // Visibility is changed only when it differs, so unchanged frames do not toggle objects.
      if (Icons[i].gameObject.activeSelf)
        Icons[i].gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Scroll the codex so a chosen rite's emblem sits at the top of the viewport. The page keeps
  /// settling after it is shown, so the scroll is repeated for a set number of frames.
  /// </summary>
  private static void ScrollTo(TMP_Text area, Vector2 min, Vector2 max)
  {
    // The count is lowered before the scroll. On the last counted call the target is cleared for
    // later frames, but this frame still scrolls.
    if (--_scrollFrames <= 0)
      _scrollTo = WeatherKind.None;

    // The scroll rect is searched upward from the text area through its parents.
    var scroll = area.GetComponentInParent<ScrollRect>();

    if (!scroll || !scroll.content)
      return;

    var content  = scroll.content;
    // Without a separate viewport, the scroll rect's own transform stands in as the visible area.
    var viewport = scroll.viewport ? scroll.viewport : (RectTransform)scroll.transform;

    // How far the content can move. For example, content 1000 high in a 400 viewport gives 600.
    var overflow = content.rect.height - viewport.rect.height;

    // Content that fits in the viewport cannot scroll.
    if (overflow <= 0f)
      return;

    // The icon spans the line, so its middle is the emblem's
    var height = max.y - min.y;
    // Takes the point half a line above the link's top, at its left edge, and converts it from
    // text space to content space so it can be compared with the content rect.
    var local  = content.InverseTransformPoint(area.transform.TransformPoint(new(min.x, max.y + height * 0.5f, 0f)));

    // The scroll rect's own position, not a delta: its own motion cancels in the subtraction
    var distance = content.rect.yMax - local.y;

    // A normalised position of 1 is the top, so the fraction is inverted. A distance of 300 with
    // 600 overflow gives 0.5. The clamp pins points above the top or past the end.
    var normalized = 1f - Mathf.Clamp01(distance / overflow);

    // Skips the write when the position already matches, as it does on repeated frames once the
    // layout is stable.
    if (!Mathf.Approximately(scroll.verticalNormalizedPosition, normalized))
      scroll.verticalNormalizedPosition = normalized;
  }

  // An icon left of the header, in the indent's gap
  private static void Place(Image icon, Sprite sprite, Vector2 min, Vector2 max)
  {
    // Line height of the link, from the lowest descender to the highest ascender.
    var height   = max.y - min.y;
    var diameter = height * IconLines;
    var rect     = icon.rectTransform;
    var size     = new Vector2(diameter, diameter);

    // Centres the emblem one radius plus the gap left of the link and hangs it from the link's
    // top. With min.x 0 and height 20, the centre is x = -28 and y = max.y - 21.
    var pos = new Vector3(min.x - height * IconGap - diameter * 0.5f, max.y - diameter * 0.5f, 0f);

    // Each property is written only on change, since this runs every frame for every emblem.
    if (icon.sprite != sprite)
      icon.sprite = sprite;

    if (rect.sizeDelta != size)
      rect.sizeDelta = size;

    if (rect.localPosition != pos)
      rect.localPosition = pos;

    if (!icon.gameObject.activeSelf)
      icon.gameObject.SetActive(true);
  }

  private static Image CreateIcon(TMP_Text area)
  {
    // Creates the emblem object with both the RectTransform and Image components on it.
    var go = new GameObject("TempestRite_CompendiumIcon", typeof(RectTransform), typeof(Image));

    var rect = (RectTransform)go.transform;
    // Keeps local values instead of world placement, so localPosition stays in the text's own
    // coordinate space, the space the character bounds use.
    rect.SetParent(area.transform, false);
    // A centred pivot makes localPosition the emblem's middle, which is what Place computes.
    rect.pivot      = new(0.5f, 0.5f);
    rect.anchorMax = rect.anchorMin = new(0.5f, 0.5f);

    var image = go.GetComponent<Image>();
    image.preserveAspect  = true;
    image.raycastTarget = false; // taps reach the link beneath

    // Starts hidden, and Place shows it once it has a sprite and a position.
    go.SetActive(false);

    return image;
  }

  /// <summary>The link's bounds, read from its characters' own placement.</summary>
  private static bool TryGetBounds(TMP_TextInfo info, TMP_LinkInfo link, out Vector2 min, out Vector2 max)
  {
    // Starts inverted so that the first visible character sets both corners.
    min = new(float.MaxValue, float.MaxValue);
    max = new(float.MinValue, float.MinValue);

    // Clamps the link's character range to the characters that were laid out.
    var first = Math.Max(0, link.linkTextfirstCharacterIndex);
    var last  = Math.Min(link.linkTextfirstCharacterIndex + link.linkTextLength, info.characterCount);

    for (var i = first; i < last; i++)
    {
      var c = info.characterInfo[i];

      // Invisible characters such as spaces carry no useful placement.
      if (!c.isVisible)
        continue;

      // Origin to xAdvance gives the horizontal span, and descender to ascender gives the vertical
      // span.
      min = Vector2.Min(min, new(c.origin, c.descender));
      max = Vector2.Max(max, new(c.xAdvance, c.ascender));
    }

    // False when no visible character was found, because min then still exceeds max.
    return max.x > min.x && max.y > min.y;
  }

  /// <summary>What the group's rites share.</summary>
  private static string GroupText(RiteGroup group) => group switch
  {
    RiteGroup.Atmospheric => GroupAtmospheric,

    RiteGroup.Celestial => GroupCelestial,

    RiteGroup.BiomeMastery => GroupBiomeMastery,

    RiteGroup.Domain   => string.Format(GroupDomain, Num(DomainRadius.Value)),
    RiteGroup.Blessings => string.Format(GroupBlessings, Num(BlessingRange.Value)),
    RiteGroup.Kinship  => GroupKinship,

    RiteGroup.Reckoning => GroupReckoning,

    _ => string.Empty,
  };

  /// <summary>What a rite costs and how long it lasts, in a line.</summary>
  private static string Summary(WeatherKind kind)
  {
    // The offering item is tinted orange inside the Burn wording.
    var offering = string.Format(Burn, "<color=orange>" + ObliteratorKeys.ItemLabel(kind) + "</color>");
    var lasting = BuildLasting(kind);

    // Cost and duration are joined on one line with a spaced middle dot.
    return $"{offering}  ·  {lasting}";
  }

  private static string BuildLasting(WeatherKind kind)
  {
    switch (kind)
    {
      // Skal also shows its cooldown, set in minutes. A value of 5 becomes 300 seconds before
      // formatting.
      case WeatherKind.Skal:
        var skalTimes = string.Format(SkalTimes,
                                      Duration(Seconds(kind)), Duration(SkalCooldown.Value * 60f));

        return skalTimes;
      // These rites share the KinshipWait wording around their duration.
      case WeatherKind.SkyCall:
      case WeatherKind.AnvilSpark:
      case WeatherKind.GraveBind:
        var kindsWait = string.Format(KinshipWait, Duration(Seconds(kind)));

        return kindsWait;
      // These rites share the RagnarokTime wording around their duration.
      case WeatherKind.Ragnarok:
      case WeatherKind.HoardBane:
        var ragnarokTime = string.Format(RagnarokTime, Duration(Seconds(kind)));

        return ragnarokTime;
      default:

        // Timed rites state how long they last. All others say they act at once.
        var lasts = WeatherKinds.Lasts(kind)
                      ? string.Format(Lasts, Duration(Seconds(kind)))
                      : AtOnce;

        return lasts;
    }
  }

  /// <summary>The boon itself, with the live values the table reads.</summary>
  private static string Detail(WeatherKind kind) => kind switch
  {
    WeatherKind.Clear => Clear,

    WeatherKind.Thunderstorm => Thunderstorm,
    WeatherKind.Rain => Rain,
    WeatherKind.Mist => Mist,
    WeatherKind.Aurora => Aurora,
    WeatherKind.PolarDay => PolarDay,
    WeatherKind.PolarNight => PolarNight,
    WeatherKind.GaleBreath => GaleBreath,
    WeatherKind.NoMist => NoMist,
    WeatherKind.Sootfall => Sootfall,

    WeatherKind.AbyssalSurge => string.Format(AbyssalSurge,
                                              Num(SerpentMultiplier.Value), Num(FishMultiplier.Value),
                                              Num(BigFishMultiplier.Value)),

    WeatherKind.Packward => string.Format(Packward, Duration(PackwardFightSeconds.Value)),
    WeatherKind.Carrion  => string.Format(Carrion, Percent(CarrionSenses.Value)),

    WeatherKind.Verdant => string.Format(Verdant, Num(VerdantGrowthMultiplier.Value)),

    WeatherKind.VatBoil      => string.Format(VatBoil,      Num(VatBoilSpeedMultiplier.Value)),
    WeatherKind.PitchBellows => string.Format(PitchBellows, Num(PitchBellowsSpeedMultiplier.Value)),

    WeatherKind.Kindred => string.Format(Kindred,
                                         Num(KindredGrowthMultiplier.Value),
                                         Num(KindredCrowdMultiplier.Value)),

    WeatherKind.HarrowSpur => string.Format(HarrowSpur,
                                            Num(HarrowSpurSpeedMultiplier.Value),
                                            Num(HarrowSpurCapMultiplier.Value)),

    WeatherKind.AmberMend => AmberMend,

    WeatherKind.SovereignWard => SovereignWard + (PluginConfig.SovereignSanctuary.IsOn() ? CompendiumTexts.SovereignSanctuary : string.Empty),

    WeatherKind.HearthHaul => string.Format((HearthHaulFreeStamina.IsOn() ? HearthHaul : HearthHaulCarry),
                                            Num(HaulEase.Bonus)),
    WeatherKind.AetherClear => AetherClear,

    WeatherKind.ElderSprout => CompendiumTexts.ElderSprout,

    WeatherKind.SentrySight => string.Format(SentrySight,
                                             SentrySpareAnimals.IsOn()
                                               ? SentrySparesAnimals
                                               : string.Empty),

    WeatherKind.TaprootSurge => string.Format(TaprootSurge,
                                              Num(TaprootSpeedMultiplier.Value),
                                              Num(TaprootRootMultiplier.Value)),

    WeatherKind.PrimalHearth => string.Format(PrimalHearth,
                                              Num(PrimalHearthSpawnMultiplier.Value),
                                              Num(PrimalHearthCapacityMultiplier.Value)),

    WeatherKind.MantleAnchor => MantleAnchor,

    WeatherKind.HearthKindle => string.Format(HearthKindle,
                                              Num(KindleRestingMultiplier.Value),
                                              Num(KindleRestedMultiplier.Value)),

    WeatherKind.Grounding => Grounding,

    WeatherKind.CryptDelver => string.Format(CryptDelver,
                                             Num(LootMultiplier.Value),
                                             Percent(OneExtraChance.Value),
                                             Percent(TwoExtraChance.Value)),

    WeatherKind.GlacialSatiety => string.Format(GlacialSatiety, Percent(FoodFloor.Value)),

    WeatherKind.VeinShatter => VeinShatterAt.Value > 0f
                                 ? string.Format(VeinShatter, Percent(VeinSpread.Value), Percent(VeinShatterAt.Value))
                                 : string.Format(VeinShatterNoBreak, Percent(VeinSpread.Value)),

    WeatherKind.CarapaceTemper => string.Format(CarapaceTemper, Percent(GearWear.Multiplier - 1f)),

    WeatherKind.GraveBind => GraveBind +
                             (PluginConfig.GraveBeacon.IsOn() ? GraveBindBeam    : string.Empty) +
                             (GraveReequip.IsOn() ? GraveBindReequip : string.Empty),

    WeatherKind.FortunesBoon => string.Format(FortunesBoon, Num(LuckMultiplier.Value),
                                              ForgeBreakPenalty.Value > 0
                                                ? string.Format(Messages.FortuneForgeLoses, ForgeBreakPenalty.Value)
                                                : Messages.FortuneForgeKeeps),

    WeatherKind.Luminary => string.Format(Luminary, Num(LuminaryRange.Value)) +
                            (PluginConfig.LuminaryShadows.IsOn() ? CompendiumTexts.LuminaryShadows : string.Empty),

    WeatherKind.AbyssalDraw => string.Format(AbyssalDraw, Num(DrawRange.Value)),

    WeatherKind.FairWind => FairWind,

    WeatherKind.HushFelling => string.Format(HushFelling, Num(HushNoticeMultiplier.Value)),

    WeatherKind.DraughtFlush => string.Format(DraughtFlush,
                                              Num(DraughtRecoveryMultiplier.Value),
                                              Num(DraughtBuffMultiplier.Value)),

    WeatherKind.SoulTether => string.Format(CompendiumTexts.SoulTether, Num(TetherLeaveWithin.Value)),

    WeatherKind.TundraShroud => string.Format(CompendiumTexts.TundraShroud, Num(ShroudDryingMultiplier.Value)),

    WeatherKind.ScaldDrift => string.Format(ScaldDrift,
                                            Num(ScaldDamageMultiplier.Value),
                                            Num(ScaldTickSlowdown.Value),
                                            Num(ScaldLavaDamageMultiplier.Value),
                                            Num(ScaldLavaTickSlowdown.Value)),

    WeatherKind.TetherLock => string.Format(TetherLock, Num(TetherStrengthMultiplier.Value), Num(TetherStaminaMultiplier.Value),
                                            Num(TetherReelMultiplier.Value)),

    WeatherKind.StriderGirth => string.Format(StriderGirth, Num(StriderRegenMultiplier.Value),
                                              Num(StriderAttackStamina.Value), Num(StriderSecondaryStamina.Value)),

    WeatherKind.SecondKindle => string.Format(SecondKindle, Percent(KindleHealthShare.Value), Num(KindleKnockbackRadius.Value)),

    WeatherKind.PlumeWard => string.Format(PlumeWard, Num(PlumeWardFallDamage.Value)),

    WeatherKind.MorgenPouch => string.Format(MorgenPouch, MorgenPouchCount.Value, Num(MorgenPouchRange.Value),
                                             Num(MorgenPouchReleaseCooldown.Value), Num(MorgenPouchCaptureCooldown.Value)),

    WeatherKind.TendrilDraw => string.Format(TendrilDraw, Percent(TendrilAmmoChance.Value), Num(TendrilReturnSpeed.Value)),

    WeatherKind.Skal => Skal,

    WeatherKind.SkyCall => SkyCall,

    WeatherKind.AnvilSpark => AnvilSpark,

    WeatherKind.Eldhrimnir => string.Format(Eldhrimnir, Percent(EldhrimnirFreeUse.Value)),

    WeatherKind.RallyHorn => string.Format(CompendiumTexts.RallyHorn, Duration(RallyCallSeconds.Value),
                                           RallyCallShortcut.Value.DisplayName(), RallyRefuseShortcut.Value.DisplayName()),

    WeatherKind.Crimson => string.Format(Crimson, Duration(CrimsonPause.Value), Num(Radius(kind)))
                           + CrimsonReward()
                           + CrimsonEnd,

    WeatherKind.Ragnarok => string.Format(Ragnarok, RagnarokBossCount.Value, Duration(RagnarokPause.Value),
                                          Num(Radius(kind))),

    WeatherKind.HoardBane => string.Format(HoardBane, Num(Radius(kind)), Num(HoardBaneEliteRadius.Value)),

    WeatherKind.Sanctuary => Sanctuary,

    WeatherKind.Reset => Reset,

    WeatherKind.SunFall => SunFall,

    WeatherKind.NaturesRebound => NaturesRebound,

    WeatherKind.Unmaking => string.Format(Unmaking, Percent(UnmakingReturn.Value))
                            + (PluginConfig.UnmakingUpgradeMaterials.IsOn() ? CompendiumTexts.UnmakingUpgradeMaterials : string.Empty),

    _ => WeatherKinds.Plain(kind),
  };

  /// <summary>Crimson's payout: the item and the amount, tinted like the offering.</summary>
  private static string CrimsonReward()
  {
    // The item name is trimmed, so a name of only spaces counts as empty.
    var perKill  = CrimsonRewardPerKill.Value;
    var itemName = CrimsonRewardItem.Value.Trim();

    // A count of zero or less, or a blank item name, shows the no-reward wording.
    if (perKill <= 0 || itemName.Length == 0)
      return CrimsonNoReward;

    // For example, a count of 3 shows as a light "3x" followed by the item's name, inside the
    // orange tint.
    var item = "<color=orange>" + string.Format("<color=#f2f2f2>{0}x</color> {1}", perKill,
                                                ObliteratorKeys.ItemName(itemName)) + "</color>";

    return string.Format(CompendiumTexts.CrimsonReward, item);
  }

  /// <summary>The declared linger of a modelled rite, or 0 for one without a timed window.</summary>
  private static float Seconds(WeatherKind kind) => For(kind)?.Seconds ?? 0f;

  /// <summary>
  /// Negative durations are shown as zero.
  /// </summary>
  private static string Duration(float seconds) => TimeText.Duration(Math.Max(0f, seconds));

  /// <summary>A boon value without a trailing zero, invariant so a decimal point is a point.</summary>
  private static string Num(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

  /// <summary>A proportion as the percentage the description words it in.</summary>
  private static string Percent(float share) => Math.Round(share * 100f).ToString(CultureInfo.InvariantCulture);
}
