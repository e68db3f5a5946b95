using System.Text.RegularExpressions;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// Decides whether a skill's license lets a user copy it into Zensavex.
///
/// The license is read in priority order from:
/// 1. the LICENSE text of the skill's own folder;
/// 2. the SKILL.md frontmatter license field;
/// 3. the repo-root license of the source.
///
/// A restriction in the skill's folder or frontmatter refuses copying, whatever any other text grants.
/// Permissive and copyleft licenses allow copying; source-available, proprietary and unrecognised
/// terms do not.
/// </summary>
/// <remarks>
/// A policy NEVER guesses a grant. Absent or unrecognised text is "unknown" and copying is refused,
/// because silently treating an unreadable file as permissive would copy everything in it.
/// </remarks>
public static partial class SkillLicensePolicy {
	/// <summary>
	/// IgnoreCase applies to every rule using Opts; MitName alone leaves it out to stay
	/// case-sensitive.
	/// </summary>
	private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

	/// <summary>The SPDX identifiers a frontmatter field may name exactly, compared ignoring case.</summary>
	private static readonly (string Spdx, SkillLicenseKind Kind)[] KnownSpdxIds =
	[
		// Permissive source licenses.
		("Apache-2.0", SkillLicenseKind.Permissive),
		("MIT", SkillLicenseKind.Permissive),
		("BSD-2-Clause", SkillLicenseKind.Permissive),
		("BSD-3-Clause", SkillLicenseKind.Permissive),
		("ISC", SkillLicenseKind.Permissive),
		("MPL-2.0", SkillLicenseKind.Permissive),
		("Unlicense", SkillLicenseKind.Permissive),
		("CC0-1.0", SkillLicenseKind.Permissive),
		("0BSD", SkillLicenseKind.Permissive),
		// Copyleft: copyable, with the obligation that any copy keeps its terms.
		("GPL-2.0-only", SkillLicenseKind.Copyleft),
		("GPL-2.0-or-later", SkillLicenseKind.Copyleft),
		("GPL-3.0-only", SkillLicenseKind.Copyleft),
		("GPL-3.0-or-later", SkillLicenseKind.Copyleft),
		("LGPL-2.1-only", SkillLicenseKind.Copyleft),
		("LGPL-2.1-or-later", SkillLicenseKind.Copyleft),
		("LGPL-3.0-only", SkillLicenseKind.Copyleft),
		("LGPL-3.0-or-later", SkillLicenseKind.Copyleft),
		("AGPL-3.0-only", SkillLicenseKind.Copyleft),
		("AGPL-3.0-or-later", SkillLicenseKind.Copyleft),
	];

	/// <summary>
	/// Markers of source-available and proprietary terms. Any of them refuses copying, whatever
	/// else the text grants.
	/// </summary>
	private static readonly Rule[] StrongMarkers =
		[
			// Refused: copying gives no commercial-use grant.
			Fixed(SkillLicenseKind.SourceAvailable, BusinessSource(), "BUSL-1.1", "is the Business Source License (source-available)"),
			Fixed(SkillLicenseKind.SourceAvailable, Elastic(), "Elastic-2.0", "is the Elastic License (source-available)"),
			Fixed(SkillLicenseKind.SourceAvailable, ServerSide(), "SSPL-1.0", "is the Server Side Public License (source-available)"),
			Fixed(SkillLicenseKind.SourceAvailable, CommonsClause(), null, "carries the Commons Clause, which forbids selling the software"),
			Fixed(SkillLicenseKind.SourceAvailable, PolyForm(), null, "is a PolyForm license (source-available)"),
			new(SkillLicenseKind.SourceAvailable, CreativeCommonsRestricted(), CreativeCommonsSpdx,
				m => $"is CC BY-{CreativeCommonsParts(m)} (non-commercial or no derivatives)"),
			Fixed(SkillLicenseKind.SourceAvailable, CreativeCommonsRestrictedLong(), null,
				"is a Creative Commons non-commercial or no-derivatives license"),
			// Refused: the permission withdraws copying to the provider's own services.
			Fixed(SkillLicenseKind.Proprietary, NoCopiesOutsideServices(), null,
				"forbids keeping copies outside the provider's services"),
		];

	/// <summary>
	/// A header for a license, checked only when no source marker is present. A licence header
	/// never NEGATES a marker: a source-available document that names MIT as the license for
	/// something else must still be refused.
	/// </summary>
	private static readonly Rule[] KnownLicenses =
		[
			Known(SkillLicenseKind.Permissive, Apache(), "Apache-2.0"),
			Known(SkillLicenseKind.Permissive, MitName(), "MIT"),
			Known(SkillLicenseKind.Permissive, MitBody(), "MIT"),
			Known(SkillLicenseKind.Permissive, Bsd3Name(), "BSD-3-Clause"),
			Known(SkillLicenseKind.Permissive, Bsd2Name(), "BSD-2-Clause"),
			// The unnamed BSD text carries the Neither-the-name clause when it is 3-Clause.
			new(SkillLicenseKind.Permissive, BsdBody(), (_, text) => BsdNeitherTheName().IsMatch(text) ? "BSD-3-Clause" : "BSD-2-Clause", _ => "BSD"),
			Known(SkillLicenseKind.Permissive, ZeroBsdName(), "0BSD"),
			Known(SkillLicenseKind.Permissive, IscName(), "ISC"),
			// ISC and 0BSD share one grant: ISC adds the provided-that notice, 0BSD does not.
			new(SkillLicenseKind.Permissive, IscOrZeroBsdBody(), (m, _) => m.Groups["provided"].Success ? "ISC" : "0BSD", m => m.Groups["provided"].Success ? "ISC" : "0BSD"),
			Known(SkillLicenseKind.Permissive, Mozilla(), "MPL-2.0"),
			Known(SkillLicenseKind.Permissive, Unlicense(), "Unlicense"),
			Known(SkillLicenseKind.Permissive, Cc0(), "CC0-1.0"),
			GnuFamily("AGPL", AgplId()),
			GnuFamily("AGPL", AgplName()),
			GnuFamily("LGPL", LgplId()),
			GnuFamily("LGPL", LgplName()),
			GnuFamily("GPL", GplId()),
			GnuFamily("GPL", GplName()),
		];

	// Checked only when no recognised license text matched.

	private static readonly Rule[] WeakMarkers = new[]
		{
			Fixed(SkillLicenseKind.Proprietary, ProprietaryWord(), null, "is proprietary"),
			Fixed(SkillLicenseKind.SourceAvailable, SourceAvailableWord(), null, "is source-available"),
			Fixed(SkillLicenseKind.SourceAvailable, NonCommercialWord(), null, "allows non-commercial use only"),
		};

	/// <summary>
	/// Evaluates permissible prospective licence based on the available evidence.
	/// </summary>
	/// <param name="evidence">The skill's own licence-relevant text.</param>
	/// <exception cref="ArgumentNullException"/>
	public static SkillLicenseVerdict Evaluate(SkillLicenseEvidence evidence) {
		ArgumentNullException.ThrowIfNull(evidence);

		var folder = ClassifyText(evidence.SkillFolderLicenseText, Source.SkillFolder);
		var frontmatter = ClassifyFrontmatter(evidence.FrontmatterLicense);
		var root = ClassifyText(evidence.RepoRootLicenseText, Source.RepoRoot);

		// A restriction in the skill's folder or frontmatter is a veto, no matter what grant
		// appears elsewhere.
		if (folder is { IsRestrictive: true })
			return Verdict(folder);
		// Only folder and frontmatter can veto; a restrictive root finding is reached below only
		// when both are null.
		if (frontmatter is { IsRestrictive: true })
			return Verdict(frontmatter);

		// The most specific grant wins, and `??` makes the precedence total.
		if ((folder ?? frontmatter ?? root) is { } finding)
			return Verdict(finding);

		// Reached only when all three sources are null, i.e. each was null, empty or whitespace,
		// or the frontmatter merely pointed at a license file. An unrecognised text is not null,
		// so it ends in Verdict as Unknown instead.
		return new(SkillLicenseKind.Unknown, null,
			"Not copyable: no license was found for this skill.", CanCopy: false);
	}

	/// <summary>
	/// The message names the source so the user can see which file decided the verdict.
	/// </summary>
	private static SkillLicenseVerdict Verdict(Finding f) {
		var from = f.Source switch
		{
			Source.SkillFolder => "the license file in the skill's folder",
			Source.Frontmatter => "the skill's frontmatter license",
			_ => "the repository's license",
		};

		// Unknown and any other kind fall to the last arm, which never allows copying.
		return f.Kind switch
		{
			SkillLicenseKind.Permissive => new(f.Kind, f.Spdx,
				$"{Capitalise(from)} is {f.What}, a permissive license: copying is allowed.", CanCopy: true),
			SkillLicenseKind.Copyleft => new(f.Kind, f.Spdx,
				$"{Capitalise(from)} is {f.What}, a copyleft license: copying is allowed, but its obligations apply to the copy (keep the license and notices, share changes under the same terms).", CanCopy: true),
			SkillLicenseKind.SourceAvailable or SkillLicenseKind.Proprietary =>
				new(f.Kind, f.Spdx, $"Not copyable: {from} {f.What}.", CanCopy: false),
			_ => new(SkillLicenseKind.Unknown, null, "Not copyable: " + from + " is not a license Zensavex recognises.", CanCopy: false),
		};
	}

	/// <summary>
	/// Assumes a non-empty string; the callers only pass the fixed source phrases above.
	/// </summary>
	private static string Capitalise(string s) {
		var first = char.ToUpperInvariant(s[0]);
		// E.g. "the repository's license" becomes "The repository's license".
		return first + s[1..];
	}

	/// <summary>
	/// Classifies the frontmatter license field. A value that is exactly a known SPDX identifier is
	/// taken as it stands; anything else is classified like license text, and a value that only
	/// points at a license file gives no finding.
	/// </summary>
	private static Finding? ClassifyFrontmatter(string? value) {
		// Null and whitespace give no finding, so the decision falls through to the folder or root
		// text.
		if (string.IsNullOrWhiteSpace(value))
			return null;

		// Bare YAML scalars are commonly wrapped: `license: "MIT"` otherwise gets missed.
		var scalar = value.Trim().Trim('"', '\'').Trim();

		// A field that is EXACTLY an SPDX identifier is taken verbatim, so the output carries the
		// exact identifier.
		foreach (var (spdx, kind) in KnownSpdxIds) {
			// Exact ids are compared before Classify because the id regexes would otherwise pick a
			// different name, e.g. "GPL-3.0-only" would come out as "GPL-3.0".
			if (string.Equals(scalar, spdx, StringComparison.OrdinalIgnoreCase)) {
				return new(kind, Spdx: spdx, What: spdx, Source.Frontmatter);
			}
		}

		var result = Classify(scalar, Source.Frontmatter);
		// A pointer such as "see LICENSE" returns null so the folder or root text decides instead
		// of an Unknown frontmatter finding vetoing nothing yet hiding the root grant.
		if (result.Kind == SkillLicenseKind.Unknown && LicenseFilePointer().IsMatch(scalar))
			return null;

		return result;
	}

	private static Finding? ClassifyText(string? text, Source source) {
		return string.IsNullOrWhiteSpace(text) ? null : Classify(text, source);
	}

	private static Finding Classify(string text, Source source) {
		// Strong markers come first so a source-available text that also mentions a known license,
		// such as a PolyForm notice naming MIT for a dependency, is still refused.
		if (EarliestMatch(text, StrongMarkers) is { } strong)
			return new(strong.Rule.Kind, strong.Rule.Spdx(strong.Match, text), strong.Rule.Describe(strong.Match), source);

		// Within each rule set the earliest match in the text wins, not the first rule listed;
		// e.g. "LGPL-2.1" matches at index 0 before any later GPL wording.
		if (EarliestMatch(text, KnownLicenses) is { } known) {
			var spdx = known.Rule.Spdx(known.Match, text);
			return new(known.Rule.Kind, spdx, spdx ?? known.Rule.Describe(known.Match), source);
		}

		// The weak words are checked only after every positive grant, because a document can both
		// name its license and use such a word.
		if (EarliestMatch(text, WeakMarkers) is { } weak)
			return new(weak.Rule.Kind, null, weak.Rule.Describe(weak.Match), source);

		if (AllRightsReserved().IsMatch(text) && !ExplicitGrant().IsMatch(text))
			return new(SkillLicenseKind.Proprietary, null, "reserves all rights and grants none", source);

		return new(SkillLicenseKind.Unknown, null, "unrecognised", source);
	}

	/// <summary>
	/// The first match across the rule set, by position.
	/// </summary>
	private static (Rule Rule, Match Match)? EarliestMatch(string text, IReadOnlyList<Rule> rules) {
		(Rule, Match)? earliest = null;
		foreach (var rule in rules) {
			var match = rule.Pattern.Match(text);
			// The strict less-than keeps the earlier-listed rule on a tie at the same index, so
			// the order of the arrays decides ties.
			if (match.Success && (earliest is null || match.Index < earliest.Value.Item2.Index))
				earliest = (rule, match);
		}
		return earliest;
	}

	private sealed record Finding(SkillLicenseKind Kind, string? Spdx, string What, Source Source) {
		public bool IsRestrictive => Kind is SkillLicenseKind.SourceAvailable or SkillLicenseKind.Proprietary;
	}

	/// <summary>
	/// One license pattern and how to name it. <paramref name="Spdx"/> is a function because a
	/// single family (GPL) carries a different identifier per version found in the text.
	/// </summary>
	private sealed record Rule(
		SkillLicenseKind Kind,
		Regex Pattern,
		Func<Match, string, string?> Spdx,
		Func<Match, string> Describe);

	/// <summary>Which file a verdict was decided from, for the user's message.</summary>
	private enum Source
	{ SkillFolder, Frontmatter, RepoRoot }

	// Rule constructors, named to say what kind of finding each produces.

	private static Rule Fixed(SkillLicenseKind kind, Regex pattern, string? spdx, string description)
		=> new(kind, pattern, (_, _) => spdx, _ => description);

	private static Rule Known(SkillLicenseKind kind, Regex pattern, string spdx)
		=> new(kind, pattern, (_, _) => spdx, _ => spdx);

	/// <summary>
	/// A GNU family: named with the version found in the text, or by the family alone when none is given.
	/// </summary>
	private static Rule GnuFamily(string family, Regex pattern)
		=> new(SkillLicenseKind.Copyleft, pattern,
			(m, _) => m.Groups["v"].Success ? family + "-" + NormaliseVersion(m.Groups["v"].Value) : family,
			m => m.Groups["v"].Success ? family + "-" + NormaliseVersion(m.Groups["v"].Value) : family);

	/// <summary>Writes a bare major version such as "2" as "2.0".</summary>
	private static string NormaliseVersion(string v) => v.Contains('.') ? v : v + ".0";

	private static string? CreativeCommonsSpdx(Match m, string _)
		=> m.Groups["ver"].Success
			? "CC-BY-" + CreativeCommonsParts(m) + "-" + m.Groups["ver"].Value
			: null;

	/// <summary>
	/// "a" is NC or ND and "b" an optional ND or SA, upper-cased so "cc by-nc-sa" reads "NC-SA".
	/// </summary>
	private static string CreativeCommonsParts(Match m)
		=> m.Groups["b"].Success
			? m.Groups["a"].Value.ToUpperInvariant() + "-" + m.Groups["b"].Value.ToUpperInvariant()
			: m.Groups["a"].Value.ToUpperInvariant();

	/// <summary>
	/// "BSL" matches only with version 1.1, so the unrelated Boost "BSL-1.0" is not refused.
	/// </summary>
	[GeneratedRegex(@"\bBUSL\b|\bBSL[\s-]*1\.1\b|\bBusiness\s+Source\s+License\b", Opts)]
	private static partial Regex BusinessSource();

	/// <summary>
	/// Needs "License" or a version after "Elastic", so the bare word does not refuse a text.
	/// </summary>
	[GeneratedRegex(@"\bElastic(?:[\s-]+License\b|[\s-]*2\.0\b)|\bELv2\b", Opts)]
	private static partial Regex Elastic();

	[GeneratedRegex(@"\bSSPL\b|\bServer\s+Side\s+Public\s+License\b", Opts)]
	private static partial Regex ServerSide();

	[GeneratedRegex(@"\bCommons\s+Clause\b", Opts)]
	private static partial Regex CommonsClause();

	[GeneratedRegex(@"\bPolyForm\b", Opts)]
	private static partial Regex PolyForm();

	/// <summary>
	/// Any NonCommercial or NoDerivatives Creative Commons notice restricts the license grant.
	/// </summary>
	[GeneratedRegex(@"\bCC[\s-]+BY[\s-]+(?<a>NC|ND)(?:[\s-]+(?<b>ND|SA))?\b(?:[\s-]+(?<ver>\d\.\d))?", Opts)]
	private static partial Regex CreativeCommonsRestricted();

	[GeneratedRegex(@"\bCreative\s+Commons\s+Attribution[\s-]+(?:Non-?Commercial|No-?Derivatives|No-?Derivs)\b", Opts)]
	private static partial Regex CreativeCommonsRestrictedLong();

	/// <summary>
	/// A permission withdrawn to the provider's own services: "may not ... retain copies ...
	/// outside the Services". The parts are matched with bounded gaps rather than as one fixed
	/// sentence, so reworded terms still match.
	/// </summary>
	[GeneratedRegex(
		@"\bmay\s+not\b[\s\S]{0,600}?\bretain\s+copies\b[\s\S]{0,200}?\boutside\s+(?:of\s+)?the\s+Services\b", Opts)]
	private static partial Regex NoCopiesOutsideServices();

	/// <summary>
	/// Matches "Apache License, Version 2.0", "Apache-2.0" and "Apache v2".
	/// </summary>
	[GeneratedRegex(@"\bApache(?:[\s-]+License)?[\s,-]*(?:Version\s*|v)?2(?:\.0)?\b", Opts)]
	private static partial Regex Apache();

	/// <summary>
	/// MIT only where it is used as a license name; case-sensitive, so the plain word "mit" does not match.
	/// </summary>
	[GeneratedRegex(@"\bMIT(?=[\s-]+(?:[Ll]icen[sc]e|LICEN[SC]E))|\bMIT-licensed\b|\b[Uu]nder\s+(?:the\s+)?MIT\b|\bMIT(?=\s+(?:OR|AND)\s)|(?<=\s(?:OR|AND)\s+)MIT\b|^\s*MIT\s*$", RegexOptions.CultureInvariant)]
	private static partial Regex MitName();

	/// <summary>
	/// This is the MIT grant sentence; it also opens some other licenses, which the strong markers
	/// above would already have caught.
	/// </summary>
	[GeneratedRegex(@"Permission\s+is\s+hereby\s+granted,\s+free\s+of\s+charge,\s+to\s+any\s+person\s+obtaining\s+a\s+copy", Opts)]
	private static partial Regex MitBody();

	[GeneratedRegex(@"\bBSD[\s-]*3[\s-]*Clause\b|\b(?:New|Revised|Modified)\s+BSD\b", Opts)]
	private static partial Regex Bsd3Name();

	/// <summary>"Simplified BSD" and "FreeBSD" are 2-clause.</summary>
	[GeneratedRegex(@"\bBSD[\s-]*2[\s-]*Clause\b|\bSimplified\s+BSD\b|\bFreeBSD\s+License\b", Opts)]
	private static partial Regex Bsd2Name();

	/// <summary>
	/// The shared opening of the 2- and 3-Clause BSD texts; the count is settled by the
	/// Neither-the-name clause.
	/// </summary>
	[GeneratedRegex(@"Redistribution\s+and\s+use\s+in\s+source\s+and\s+binary\s+forms,\s+with\s+or\s+without\s+modification,\s+are\s+permitted", Opts)]
	private static partial Regex BsdBody();

	/// <summary>The non-endorsement clause of the 3-Clause BSD license.</summary>
	[GeneratedRegex(@"Neither\s+the\s+name\b[\s\S]{0,300}?\bmay\s+be\s+used\s+to\s+endorse\s+or\s+promote", Opts)]
	private static partial Regex BsdNeitherTheName();

	[GeneratedRegex(@"\b0BSD\b|\bZero[\s-]+Clause\s+BSD\b|\bBSD[\s-]*0[\s-]*Clause\b", Opts)]
	private static partial Regex ZeroBsdName();

	/// <summary>
	/// Word boundaries keep "ISC" from matching inside longer words, but any standalone "ISC"
	/// counts.
	/// </summary>
	[GeneratedRegex(@"\bISC\b", Opts)]
	private static partial Regex IscName();

	/// <summary>
	/// The grant shared by ISC and 0BSD; only ISC continues with ", provided that".
	/// </summary>
	[GeneratedRegex(@"Permission\s+to\s+use,\s+copy,\s+modify,\s+and(?:/or)?\s+distribute\s+this\s+software\s+for\s+any\s+purpose\s+with\s+or\s+without\s+fee\s+is\s+hereby\s+granted(?<provided>,\s*provided\s+that)?", Opts)]
	private static partial Regex IscOrZeroBsdBody();

	/// <summary>
	/// Accepts "MPL-2.0", "MPLv2" and "Mozilla Public License, v. 2.0".
	/// </summary>
	[GeneratedRegex(@"\bMPL[\s-]*v?2(?:\.0)?\b|\bMozilla\s+Public\s+License[\s,]*(?:Version\s*|v\.?\s*)?2(?:\.0)?\b", Opts)]
	private static partial Regex Mozilla();

	[GeneratedRegex(@"\bUnlicense\b|\bfree\s+and\s+unencumbered\s+software\s+released\s+into\s+the\s+public\s+domain\b", Opts)]
	private static partial Regex Unlicense();

	[GeneratedRegex(@"\bCC0\b|\bCreative\s+Commons\s+Zero\b", Opts)]
	private static partial Regex Cc0();

	// GNU licences

	[GeneratedRegex(@"\bAGPL(?:[\s-]*v?(?<v>\d(?:\.\d)?))?", Opts)]
	private static partial Regex AgplId();

	/// <summary>
	/// Checked alongside AgplId; both name the family "AGPL", so the version shows only if the
	/// matched wording gives one.
	/// </summary>
	[GeneratedRegex(@"\bGNU\s+Affero\s+General\s+Public\s+License(?:[\s,]*(?:Version|v)\s*(?<v>\d(?:\.\d)?))?", Opts)]
	private static partial Regex AgplName();

	/// <summary>
	/// Listed before GPL so that at the same index the Lesser license is named first; "\bGPL"
	/// cannot match inside "LGPL" anyway.
	/// </summary>
	[GeneratedRegex(@"\bLGPL(?:[\s-]*v?(?<v>\d(?:\.\d)?))?", Opts)]
	private static partial Regex LgplId();

	[GeneratedRegex(@"\bGNU\s+(?:Lesser|Library)\s+General\s+Public\s+License(?:[\s,]*(?:Version|v)\s*(?<v>\d(?:\.\d)?))?", Opts)]
	private static partial Regex LgplName();

	/// <summary>
	/// The version group is optional, so "GPL" alone gives the family name without a version;
	/// "GPLv3" gives "GPL-3.0".
	/// </summary>
	[GeneratedRegex(@"\bGPL(?:[\s-]*v?(?<v>\d(?:\.\d)?))?", Opts)]
	private static partial Regex GplId();

	[GeneratedRegex(@"\bGNU\s+General\s+Public\s+License(?:[\s,]*(?:Version|v)\s*(?<v>\d(?:\.\d)?))?", Opts)]
	private static partial Regex GplName();

	[GeneratedRegex(@"\bproprietary\b", Opts)]
	private static partial Regex ProprietaryWord();

	[GeneratedRegex(@"\bsource[\s-]+available\b", Opts)]
	private static partial Regex SourceAvailableWord();

	[GeneratedRegex(@"\bnon-?commercial\b", Opts)]
	private static partial Regex NonCommercialWord();

	[GeneratedRegex(@"\ball\s+rights\s+reserved\b", Opts)]
	private static partial Regex AllRightsReserved();

	/// <summary>
	/// Wording that grants rights; it keeps an "all rights reserved" line from counting as proprietary.
	/// </summary>
	[GeneratedRegex(@"\bpermission\s+is\s+hereby\s+granted\b|\bhereby\s+grants?\b|\bis\s+(?:hereby\s+)?granted\b|\bare\s+permitted\b|\blicensed\s+under\b|\bpermission\s+to\s+use\b", Opts)]
	private static partial Regex ExplicitGrant();

	/// <summary>
	/// A frontmatter value that only points at a license file, such as "see LICENSE" or "LICENSE.txt".
	/// </summary>
	[GeneratedRegex("^(?:(?:complete\\s+|full\\s+)?terms\\s+(?:are\\s+)?in|[Ss]ee(?:\\s+the)?)?\\s*(?:LICEN[CS]E|COPYING)(?:\\.(?:txt|md))?(?:\\s+file)?(?:\\s+(?:has|contains|for)\\s+(?:the\\s+)?(?:complete|full)\\s+terms)?\\.?$", Opts)]
	private static partial Regex LicenseFilePointer();
}
