using Zensavex.Domain.Dto;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A single tag in the panel list, immutable after construction. The created
/// date and short SHA are presentation concerns, so they are formatted here
/// rather than in XAML.
/// </summary>
public sealed class TagItemViewModel
{
	/// <summary>
	/// Creates an item from the domain record.
	/// </summary>
	public TagItemViewModel(TagInfo info)
	{
		Name = info.Name;
		IsAnnotated = info.IsAnnotated;
		// The full SHA is kept as a plain string for binding, next to its short form.
		TargetSha = (string)info.TargetSha;
		ShortSha = info.TargetSha.Short;
		CreatedAt = info.CreatedAt;
		Subject = info.Subject;
	}

	public string Name { get; }
	public bool IsAnnotated { get; }
	public string TargetSha { get; }

	/// <summary>
	/// "lightweight" or "annotated", for the list's screen-reader label.
	/// </summary>
	public string Kind => IsAnnotated ? "annotated" : "lightweight";
	public string ShortSha { get; }
	public DateTimeOffset? CreatedAt { get; }
	public string? Subject { get; }

	/// <summary>
	/// CreatedAt in local time, minute precision, or empty when absent.
	/// </summary>
	public string CreatedAtLocal => CreatedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? string.Empty;

	/// <summary>
	/// The Subject, or empty when absent (AutomationProperties.Name is
	/// non-nullable).
	/// </summary>
	public string SubjectOrEmpty => Subject ?? string.Empty;
}
