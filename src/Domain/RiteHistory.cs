using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
	// Remembers where and when the rites have been active, so the time a place spent under one
	// can be worked out. Spans are kept per kind, limited to the newest few, written as text
	// lines for storage and sent in packages.
	internal static class RiteHistory
	{
		private const int KeepPerKind = 10;

		// A rite seen again at the same place within this many seconds of its newest span's end
		// extends that span instead of starting a new one.
		private const double CarryOnSeconds = 90.0;

		private const string LinePrefix = "h";

		private static readonly List<Span> Spans = new List<Span>();

		internal sealed class Span
		{
			public Span(WeatherKind kind, Vector3 position, float radius, double start, double end, float duration)
			{
				Kind = kind;
				Position = position;
				Radius = radius;
				Start = start;
				End = end;
				Duration = duration;
			}

			internal WeatherKind Kind { get; }

			internal Vector3 Position { get; }

			internal float Radius { get; }

			internal double Start { get; }

			internal double End { get; set; }

			// How long the rite said it lasts, or zero when that was not known.
			internal float Duration { get; set; }

			internal bool Reaches(Vector3 point)
			{
				float dx = point.x - Position.x;
				float dz = point.z - Position.z;
				// Reach is measured on the ground plane only; height is ignored.
				return dx * dx + dz * dz <= Radius * Radius;
			}
		}

		internal static bool Any => Spans.Count > 0;

		internal static IReadOnlyList<Span> All => Spans;

		internal static void ClearSession() => Spans.Clear();

		internal static bool Reaches(WeatherKind kind, Vector3 point)
		{
			foreach (Span span in Spans)
				if (span.Kind == kind && span.Reaches(point)) return true;
			return false;
		}

		// The time the point spent under the kind between the given instant and now: the overlap
		// with each span reaching it, each share capped by that span's duration when one is known.
		internal static double Owed(WeatherKind kind, Vector3 point, double from, double now) =>
			Owed(Spans, kind, point, from, now);

		internal static double Owed(IEnumerable<Span> spans, WeatherKind kind, Vector3 point, double from, double now)
		{
			double total = 0.0;

			foreach (Span span in spans)
			{
				if (span.Kind != kind || !span.Reaches(point)) continue;

				// Overlap of [span.Start, span.End] with [from, now]. For example, with a span
				// from 100 to 200, from 150 and now 300, the overlap is 50.
				double spell = Math.Min(now, span.End) - Math.Max(from, span.Start);
				if (spell <= 0.0) continue;

				// A span without a known duration is charged the whole of the overlap.
				total += Math.Min(spell, span.Duration > 0f ? span.Duration : spell);
			}

			return total;
		}

		// Whether a span of the kind over the point ran on more than a second past the given instant.
		internal static bool Pending(WeatherKind kind, Vector3 point, double from)
		{
			foreach (Span span in Spans)
				if (span.Kind == kind && span.End > from + 1.0 && span.Reaches(point)) return true;
			return false;
		}

		internal static void Track(IEnumerable<WeatherKind> kinds, double now)
		{
			foreach (WeatherKind kind in kinds)
				if (WeatherState.IsActive(kind))
					Track(Spans, kind, WeatherState.Position(kind),
						PluginConfig.Radius(kind), WeatherState.Duration(kind), now);
		}

		internal static void Track(
			List<Span> spans, WeatherKind kind, Vector3 position, float radius, float duration, double now)
		{
			// Only the newest span of this kind, by start time, can be extended.
			Span newest = null;
			foreach (Span span in spans)
				if (span.Kind == kind && (newest == null || span.Start > newest.Start)) newest = span;

			// A span carries on only at the same spot (less than 1 unit apart), within
			// CarryOnSeconds of its end, and not when now is before its start.
			if (newest != null && (newest.Position - position).sqrMagnitude < 1f
				&& now - newest.End <= CarryOnSeconds && now >= newest.Start)
			{
				newest.End = Math.Max(newest.End, now);
				// The recorded duration only grows, so a later smaller report does not shorten it.
				newest.Duration = Math.Max(newest.Duration, duration);
			}
			else
			{
				// A new span starts as a zero-length span at now; later calls extend its End.
				spans.Add(new Span(kind, position, radius, now, now, duration));

				// Each kind keeps only its newest few spans.
				int spanCount = spans.Count(s => s.Kind == kind);
				// Removes the oldest spans of this kind by Start until KeepPerKind remain. Other
				// kinds are untouched.
				while (spanCount-- > KeepPerKind)
				{
					Span oldest = spans.Where(s => s.Kind == kind).OrderBy(s => s.Start).First();
					spans.Remove(oldest);
				}
			}
		}

		// Replaces what has been learned with the given spans as they are.
		internal static void SetAll(List<Span> spans)
		{
			Spans.Clear();
			Spans.AddRange(spans);
		}

		// Replaces what has been learned with the given spans, dropping any that begin after now
		// and ending the rest no later than now.
		internal static void Load(List<Span> spans, double now)
		{
			Spans.Clear();
			foreach (Span span in spans)
			{
				// Spans starting after now come from a later clock than this one and are dropped.
				if (span.Start > now) continue;
				span.End = Math.Min(span.End, now);
				Spans.Add(span);
			}
		}

		/// <summary>
		/// One line per span: h;kind;start;end;duration;radius;x;y;z. Invariant culture keeps the
		/// decimal point a dot. Times keep one decimal and positions keep two, so a round trip can
		/// lose precision.
		/// </summary>
		internal static string Format(IEnumerable<Span> spans) =>
			string.Join("\n", spans.Select(span =>
				string.Join(";", LinePrefix,
					((int)span.Kind).ToString(CultureInfo.InvariantCulture),
					span.Start.ToString("0.#", CultureInfo.InvariantCulture),
					span.End.ToString("0.#", CultureInfo.InvariantCulture),
					span.Duration.ToString("0.#", CultureInfo.InvariantCulture),
					span.Radius.ToString("0.#", CultureInfo.InvariantCulture),
					span.Position.x.ToString("0.##", CultureInfo.InvariantCulture),
					span.Position.y.ToString("0.##", CultureInfo.InvariantCulture),
					span.Position.z.ToString("0.##", CultureInfo.InvariantCulture))));

		// Malformed lines, spans that end before they start and unknown rites are dropped.
		internal static List<Span> Parse(string text)
		{
			List<Span> spans = new List<Span>();

			foreach (string line in text.Split('\n'))
			{
				string[] parts = line.Trim().Split(';');
				// Exactly nine fields are required. Empty lines and lines with extra fields are
				// skipped.
				if (parts.Length != 9) continue;
				if (parts[0] != LinePrefix) continue;
				if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind)) continue;

				if (!Double(parts[2], out double start) || !Double(parts[3], out double end) || end < start) continue;
				if (!Double(parts[4], out double duration) || !Double(parts[5], out double radius)
					|| !Double(parts[6], out double x) || !Double(parts[7], out double y)
					|| !Double(parts[8], out double z)) continue;
				if (!WeatherKinds.HasSlot((WeatherKind)kind)) continue;

				spans.Add(new Span(
					(WeatherKind)kind, new Vector3((float)x, (float)y, (float)z),
					(float)radius, start, end, (float)duration));
			}

			return spans;
		}

		private static bool Double(string text, out double value) =>
			double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

		internal static void Write(ZPackage package)
		{
			package.Write(Spans.Count);
			// The field order here must match Read exactly.
			foreach (Span span in Spans)
			{
				package.Write((int)span.Kind);
				package.Write(span.Position);
				package.Write(span.Radius);
				package.Write(span.Start);
				package.Write(span.End);
				package.Write(span.Duration);
			}
		}

		// Spans of unknown rites and spans that end before they start are dropped, as in Parse.
		internal static List<Span> Read(ZPackage package)
		{
			int count = package.ReadInt();
			List<Span> spans = new List<Span>();

			for (int i = 0; i < count; i++)
			{
				WeatherKind kind = (WeatherKind)package.ReadInt();
				Vector3 position = package.ReadVector3();
				float radius = package.ReadSingle();
				double start = package.ReadDouble();
				double end = package.ReadDouble();
				float duration = package.ReadSingle();

				// Dropped spans are still fully read, so the package stays aligned for the next
				// span.
				if (!WeatherKinds.HasSlot(kind) || end < start) continue;

				spans.Add(new Span(kind, position, radius, start, end, duration));
			}

			return spans;
		}
	}
}
