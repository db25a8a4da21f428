using JetBrains.Annotations;

// ReSharper disable InconsistentNaming
#pragma warning disable CS1591
#pragma warning disable IDE1006

namespace ServerSync
{
	internal class ConfigurationManagerAttributes
	{
		/// <summary>
		/// Read by reflection, so it looks unused. False keeps the setting editable.
		/// </summary>
		[UsedImplicitly]
		public bool? ReadOnly = false;
	}
}
