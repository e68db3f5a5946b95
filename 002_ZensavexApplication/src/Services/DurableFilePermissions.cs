namespace Zensavex.Application.Services;

/// <summary>
/// Which contract a service owned file answers to. The two differ where the outcome
/// itself turned out not to fit the original "whatever existed before" general rule.
/// </summary>
internal enum DurableFilePermissions
{
	/// <summary>
	/// Private contract (design.md → Trigger Intake): every file inside
	/// <c>$HOME/.Zensavex</c>, including ordinary temp siblings. The directory
	/// itself is checked before any file is opened, and a denial creates
	/// nothing.
	/// </summary>
	Private,

	/// <summary>
	/// Ordinary file contract (design.md → Ordinary service-file permissions):
	/// keep ordinary Unix file modes meaningful while preventing the original
	/// reader from reading bytes through an identity reopen it had not
	/// authorized, or replacing them while a by-path write handle is active.
	/// </summary>
	Ordinary
}
