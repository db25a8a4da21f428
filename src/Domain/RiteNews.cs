using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;

namespace LanleRel.TempestRite.Domain
{
	// Collects the lines said during a run and shows one notice when the run is over.
	// A line marked always goes out as a warning instead of a centre message.
	internal static class RiteNews
	{
		internal enum Weight { Plain, Incursion, Kinship }

		private readonly struct Line
		{
			public Line(string text, Weight weight, bool always)
			{
				Text = text;
				Weight = weight;
				Always = always;
			}

			internal string Text { get; }

			internal Weight Weight { get; }

			internal bool Always { get; }
		}

		private static readonly List<Line> Lines = new List<Line>();

		internal static void Begin() => Lines.Clear();

		internal static void Add(string text, Weight weight = Weight.Plain, bool always = false)
		{
			// Empty text is ignored.
			if (text.Length > 0) Lines.Add(new Line(text, weight, always));
		}

		internal static string Told(WeatherKind kind, bool byLocalPlayer, string calledBy, string line) => byLocalPlayer
			? string.Format(Messages.RiteByYou, WeatherKinds.Colored(kind), line)
			: string.Format(Messages.RiteBy, Who(calledBy), WeatherKinds.Colored(kind), line);

		private static string Who(string calledBy) => string.IsNullOrEmpty(calledBy) ? Messages.SomeoneName : calledBy;

		// The heaviest line is shown; when only plain lines were said and there were several,
		// a summary is shown instead.
		internal static void Tell(bool byLocalPlayer, string calledBy)
		{
			if (Lines.Count == 0) return;

			// Ties keep the earliest line, because only a strictly heavier line replaces it.
			Line shown = Lines[0];
			foreach (Line line in Lines)
				if (line.Weight > shown.Weight) shown = line;

			// Several plain lines become one summary. A single line, or any heavier line, is shown
			// as written.
			string text = shown.Weight == Weight.Plain && Lines.Count > 1
				? byLocalPlayer ? Messages.RitesByYou : string.Format(Messages.RitesBy, Who(calledBy))
				: shown.Text;

			// Lines are cleared before showing, so the next run starts empty even if showing
			// fails.
			Lines.Clear();
			if (shown.Always) PlayerMessages.Warning(text);
			else PlayerMessages.Center(text);
		}
	}
}
