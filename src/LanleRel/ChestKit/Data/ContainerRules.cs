using System;

namespace LanleRel.ChestKit.Data
{
    /// <summary>
    /// Decides which containers a mod's data is kept for.
    /// </summary>
    /// <remarks>
    /// Only containers built in the world. <para>
    /// <see cref="AllowVehicles"/>, <see cref="AllowObliterator"/> and
    /// <see cref="AllowPrivate"/> each decide whether that kind is kept for; call
    /// <see cref="AllowsKind"/> once a chest has been seen, in case something
    /// (e.g. it being dropped in a ship) has changed after it was first seen. </para>
    /// </remarks>
    internal sealed class ContainerRules
    {
        /// <summary>
        /// Whether boats and carts are kept for. Default is no.
        /// </summary>
        public Func<bool> AllowVehicles { get; set; } = () => false;

        /// <summary>
        /// Whether the Obliterator is kept for. Default is no.
        /// </summary>
        public Func<bool> AllowObliterator { get; set; } = () => false;

        /// <summary>
        /// Whether private containers are kept for. Default is no.
        /// </summary>
        public Func<bool> AllowPrivate { get; set; } = () => false;

        /// <summary>
        /// Whether this container has its data in the world and is one we keep for.
        /// </summary>
        public bool Allows(Container container)
        {
            // Allows adds the data check. AllowsKind leaves it out so it can be re-run on a chest
            // already known to have data.
            return container && container.m_nview && container.m_nview.GetZDO() != null && AllowsKind(container);
        }

        /// <summary>
        /// Whether this container is one we keep for, right now.
        /// </summary>
        /// <remarks>
        /// The chest may have been seen as one kind and now be another (e.g. dropped in a ship).
        /// </remarks>
        public bool AllowsKind(Container container)
        {
            if (!container) return false;

            // Not graves.
            if (container.GetComponentInParent<TombStone>()) return false;

            // Must be built into the world.
            if (!container.GetComponentInParent<Piece>()) return false;

            // The settings are read on every call, so a changed setting applies at the next check.
            if (!AllowVehicles() && (container.GetComponentInParent<Ship>()
                || container.GetComponentInParent<Vagon>())) return false;

            if (!AllowObliterator() && container.GetComponentInParent<Incinerator>()) return false;

            // Only the Private setting is excluded. Every other privacy value passes.
            if (!AllowPrivate() && container.m_privacy == Container.PrivacySetting.Private) return false;

            return true;
        }
    }
}
