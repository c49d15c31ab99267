using System.Text;
using System.Text.RegularExpressions;

namespace Syrinor.Uploader.Core.Replay;

public enum ReplayKind
{
	/// <summary>A SYRINOR match replay: it carries SYRINOR ban/pick or marker events.</summary>
	Syrinor,
	/// <summary>A parseable SC2 replay with no SYRINOR markers.</summary>
	NotSyrinor,
	/// <summary>Not an SC2 replay at all, or tracker data that this tool cannot read.</summary>
	Unreadable,
}

public sealed record InspectResult(ReplayKind Kind, int Bans, int Picks, string Error = null);

/// <summary>
/// Decides whether a replay was produced by the SYRINOR map mod.
///
/// The mod leaves trails in the tracker events stream: ban and pick choices show
/// up as names of the form <c>SYRINOR_&lt;Ban|Pick&gt;_&lt;unit&gt;</c>, and
/// <c>SYRINOR_Upgrade_ConvenienceMode</c> is a marker the mod records. Either one is
/// enough to count the replay as a SYRINOR replay.
/// </summary>
public static partial class ReplayInspector
{
	private const string TrackerFile = "replay.tracker.events";

	private static readonly Regex UpgradeNameRegex = new("SYRINOR_(Ban|Pick)_[A-Za-z0-9]+", RegexOptions.CultureInvariant);
	private static Regex UpgradeName() => UpgradeNameRegex;

	public static InspectResult Inspect(string path)
	{
		try
		{
			// Only file-access errors are mapped here; parse errors are mapped by the byte
			// overload.
			return Inspect(File.ReadAllBytes(path));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return new(ReplayKind.Unreadable, 0, 0, ex.Message);
		}
	}

	public static InspectResult Inspect(byte[] replay)
	{
		try
		{
			var mpq = MpqArchive.Open(replay);
			var tracker = mpq.ReadFile(TrackerFile);
			if (tracker == null)
				// Without tracker events there is nothing to inspect.
				return new(ReplayKind.Unreadable, 0, 0, "no tracker events");

			// Latin1 maps every byte to exactly one char, so names embedded in binary event data
			// survive intact.
			var text = Encoding.Latin1.GetString(tracker);
			// Sets count distinct names, so a ban repeated across events is counted once.
			var bans = new HashSet<string>();
			var picks = new HashSet<string>();
			foreach (Match m in UpgradeName().Matches(text))
				(m.Groups[1].Value == "Ban" ? bans : picks).Add(m.Value);

			var hasMarker = text.Contains("SYRINOR_Upgrade_ConvenienceMode", StringComparison.Ordinal);
			// The marker alone is enough, giving a SYRINOR result with zero bans and picks.
			return bans.Count + picks.Count > 0 || hasMarker
				? new(ReplayKind.Syrinor, bans.Count, picks.Count)
				: new(ReplayKind.NotSyrinor, 0, 0);
		}
		catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or OverflowException or ArgumentException or IOException)
		{
			return new(ReplayKind.Unreadable, 0, 0, ex.Message);
		}
	}
}
