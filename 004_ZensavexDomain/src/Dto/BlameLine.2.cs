using System;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Domain.Dto;

/// <summary>
/// One line of a blame result.
/// </summary>
/// <param name="LineNumber">
/// One-based line number.
/// </param>
/// <param name="Sha">
/// The commit this line is attributed to.
/// </param>
/// <param name="Author">
/// The name recorded for the attributed commit.
/// </param>
/// <param name="Date">
/// The date recorded for the attributed commit, with its original offset.
/// </param>
/// <param name="Summary">
/// The commit's subject line.
/// </param>
/// <param name="Content">
/// The line's text, without the trailing newline.
/// </param>
public record BlameLine(
	int LineNumber,
	Sha Sha,
	string Author,
	DateTimeOffset Date,
	string Summary,
	string Content)
{
	/// <summary>
	/// <see cref="Sha"/> abbreviated to eight characters, for gutter
	/// display.
	/// </summary>
	public string ShortSha => this.Sha.Abbreviated(8);
}
