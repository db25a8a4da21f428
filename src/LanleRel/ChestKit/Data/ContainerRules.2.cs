using System;
using JetBrains.Annotations;
using UnityEngine;

namespace LanleRel.ChestKit.Data;

/// <summary>
/// Static container filters.
/// </summary>
[PublicAPI]
internal sealed class ContainerRules
{
    public bool Allows(Container container) =>
        container && container.m_nview && container.m_nview.GetZDO() != null && AllowsKind(container);

    /// <summary>
    /// What the static filters say, ignoring whether the ZDO has loaded yet.
    /// </summary>
    public bool AllowsKind(Container container)
    {
        if (!container)
        {
            return false;
        }

        if (container.GetComponentInParent<TombStone>())
        {
            return false;
        }

        // Worldgen prefabs (temple loot chests and the like) carry Container too, these are not player built
        if (!container.GetComponentInParent<Piece>())
        {
            return false;
        }

        // Ships and carts are left out unless the setting allows them.
        if (AllowVehicles() == false)
        {
            if (container.GetComponentInParent<Ship>() || container.GetComponentInParent<Vagon>())
            {
                return false;
            }
        }

        if (AllowObliterator() == false && container.GetComponentInParent<Incinerator>())
        {
            return false;
        }

        // Private chests are left out unless allowed, whoever owns them.
        if (AllowPrivate() == false && container.m_privacy == Container.PrivacySetting.Private)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Settings are read through delegates at each call, so option changes apply without building
    /// new rules; all default to off.
    /// </summary>
    public Func<bool> AllowVehicles { get; set; } = () => false;
    public Func<bool> AllowObliterator { get; set; } = () => false;
    public Func<bool> AllowPrivate { get; set; } = () => false;
}
