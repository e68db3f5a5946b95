using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

// Written from GitUserSettingsView.axaml, the page that edits name and email as one identity with a
// Save and a Discard, picks a signing format from git's values and turns repository signing on or off.
public partial class GitUserSettingsViewModel
{
	/// <summary>The <c>gpg.format</c> values the format lists offer.</summary>
	public IReadOnlyList<string> GitSigningFormats { get; } = [Gpg, Ssh];

	/// <summary>The repository's <c>commit.gpgsign</c> as a check box: unset (null) follows the global setting.</summary>
	public bool? LocalGitSignCommits
	{
		get => LocalSign switch { "true" => true, "false" => false, _ => null };
		set => LocalSign = value switch { true => "true", false => "false", null => string.Empty };
	}

	[RelayCommand]
	private Task SaveGitIdentityAsync() => SaveBothAsync(GlobalNameDraft, GlobalEmailDraft);

	[RelayCommand]
	private void DiscardGitIdentity() => RevertBoth(GlobalNameDraft, GlobalEmailDraft);

	[RelayCommand]
	private Task SaveLocalGitIdentityAsync() => SaveBothAsync(LocalNameDraft, LocalEmailDraft);

	[RelayCommand]
	private void DiscardLocalGitIdentity() => RevertBoth(LocalNameDraft, LocalEmailDraft);

	/// <summary>Name then email, each through its own draft; a clean draft is skipped.</summary>
	private static async Task SaveBothAsync(SettingsDraftGroup name, SettingsDraftGroup email)
	{
		if (name.SaveCommand.CanExecute(null)) await name.SaveCommand.ExecuteAsync(null);
		if (email.SaveCommand.CanExecute(null)) await email.SaveCommand.ExecuteAsync(null);
	}

	private static void RevertBoth(SettingsDraftGroup name, SettingsDraftGroup email)
	{
		if (name.RevertCommand.CanExecute(null)) name.RevertCommand.Execute(null);
		if (email.RevertCommand.CanExecute(null)) email.RevertCommand.Execute(null);
	}
}
