// Stand-in for the AzuHoverStats add-on: its plug-in, which BepInEx registers under its GUID when it loads, and its Utilities, which build the timers it adds to the hover text of plants, bushes, fermenters, cooking stations and sap collectors.
using System;
using System.Text;
using BepInEx;

namespace AzuHoverStats
{
    [BepInPlugin("Azumatt.AzuHoverStats", "AzuHoverStats", "1.0.0")]
    public class AzuHoverStatsPlugin : BaseUnityPlugin
    {
    }

    public static class Utilities
    {
        // Time left until the crop is grown.
        public static string GetPlantString(Plant plantComp) =>
            Since(plantComp.m_nview, ZDOVars.s_plantTime) is double grown ? Left(plantComp.GetGrowTime() - grown) : "";

        // Time left until a picked bush bears again.
        public static string GetPickableString(Pickable pickableComp) =>
            pickableComp.m_picked && Since(pickableComp.m_nview, ZDOVars.s_pickedTime) is double picked
                ? Left(pickableComp.m_respawnTimeMinutes * 60.0 - picked)
                : "";

        // Time left until the fermenter is done.
        public static string GetFermenterString(Fermenter fermenter) =>
            fermenter.GetStatus() == Fermenter.Status.Fermenting
                ? Left(fermenter.m_fermentationDuration - fermenter.GetFermentationTime())
                : "";

        // Each cooking item with the time left until it is done.
        public static string GetCookingStationString(CookingStation cookingStationComp)
        {
            var text = new StringBuilder();
            for (int slot = 0; slot < cookingStationComp.m_slots.Length; slot++)
            {
                cookingStationComp.GetSlot(slot, out string item, out float cooked, out CookingStation.Status status, out _);
                CookingStation.ItemConversion conversion = string.IsNullOrEmpty(item) ? null : cookingStationComp.GetItemConversion(item);
                if (conversion == null || status != CookingStation.Status.NotDone) continue;
                text.Append(item + " " + Left(conversion.m_cookTime - cooked) + "\n");
            }
            return text.ToString();
        }

        // Time left until the next unit of sap.
        public static string GetSapCollectorString(SapCollector sapCollector) =>
            sapCollector.m_nview && sapCollector.m_nview.IsValid() && sapCollector.GetLevel() < sapCollector.m_maxLevel
                ? Left(sapCollector.m_secPerUnit - sapCollector.m_nview.GetZDO().GetFloat(ZDOVars.s_product))
                : "";

        // Seconds since the tick stamp under the key, if it is set.
        private static double? Since(ZNetView view, int key)
        {
            long ticks = view && view.IsValid() ? view.GetZDO().GetLong(key) : 0L;
            return ticks > 0L && ZNet.instance ? (ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds : null;
        }

        private static string Left(double seconds)
        {
            TimeSpan left = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0.0, seconds)));
            return "(" + (int)left.TotalMinutes + "m " + left.Seconds + "s)";
        }
    }
}
