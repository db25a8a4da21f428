/*
 * Logs a debug report on the creature rite, at most once per ReportInterval seconds. Update asks
 * PatchGuard whether the feature is disabled, runs Report, and passes any exception to
 * PatchGuard.Fail, so a failure never escapes to the caller. _nextReport is the only state.
 * ClearSession sets it to zero, so the next session reports on its first eligible call.
 */
using System;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
	// Periodically logs how many creatures the active creature rite reaches, how many of them
	// this game runs, and how many are showing the rite's behaviour.
	internal static class RiteEffects
	{
		private const string Feature = "Rite report";
		private const float ReportInterval = 10f;

		private static float _nextReport;

		internal static void ClearSession() => _nextReport = 0f;

		internal static void Update()
		{
			if (PatchGuard.IsDisabled(Feature)) return;

			try
			{
				Report();
			}
			catch (Exception error)
			{
				PatchGuard.Fail(Feature, error);
			}
		}

		private static void Report()
		{
			WeatherKind kind = WeatherState.Active(EffectSlot.Creatures);
			if (kind == WeatherKind.None || Time.time < _nextReport) return;
			// These checks come before the timer is set, so a call made while the scene or network
			// is missing does not push the next report back.
			if (!ZNetScene.instance || !ZNet.instance) return;

			// For example, a report at Time.time 125 blocks further reports until 135.
			_nextReport = Time.time + ReportInterval;

			int drawn = 0, ownedHere = 0, showing = 0;
			long session = ZDOMan.GetSessionID();

			foreach (Character creature in Character.GetAllCharacters())
			{
				// Players, creatures without AI, and creatures without a valid network view are
				// left out of every count.
				if (!creature || creature.IsPlayer() || !creature.GetBaseAI()
					|| !creature.m_nview || !creature.m_nview.IsValid()
					|| !WeatherState.Reaches(kind, creature.transform.position, 8f))
					continue;

				drawn++;
				// A creature counts as run here when the owner of its ZDO equals this game's
				// session id.
				if (creature.m_nview.GetZDO().GetOwner() == session) ownedHere++;
				if (CreatureRites.ShownBy(creature) != CreatureRites.Shown.None) showing++;
			}

			Vector3 point = WeatherState.Position(kind);
			string action = kind == WeatherKind.Packward
				? "shunning the area"
				: "walking to the obliterator";
			Plugin.ModLogger.LogDebug(
				$"{WeatherKinds.Name(kind)} at ({point.x:0}, {point.z:0}): {drawn} creatures within reach, " +
				$"{ownedHere} run by this game, {showing} {action}.");
		}
	}
}
