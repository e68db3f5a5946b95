using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

// Host view for the Git settings page: the global / repository scope toggle, then the
// identity and pull defaults (GitUserSettingsView, GitConfigSettingsView), the sign-in
// section (GitCredentialsSettingsView) and Advanced (GitAdvancedSettingsView).
public partial class GitSettingsView : UserControl
{
    // Option template for the Git pickers: the option's label, followed by its note when it
    // has one. The note is a Run whose colour binds to the theme's TextDimBrush.
    public static IDataTemplate OptionTemplate { get; } = new FuncDataTemplate<GitSettingOption>((option, _) =>
    {
        var row = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // A null item still gets an empty row, so the template never returns null for the picker.
        if (option == null) return row;

        row.Inlines!.Add(new Avalonia.Controls.Documents.Run(option.Label));
        var note = new Avalonia.Controls.Documents.Run();
        // The note is bound, not copied, so a later change to Note updates the row; a null Note
        // renders as empty text, and otherwise " {0}" puts one space after the label.
        note.Bind(Avalonia.Controls.Documents.Run.TextProperty,
            new Avalonia.Data.Binding
            {
                Source = option,
                Path = nameof(GitSettingOption.Note),
                Mode = Avalonia.Data.BindingMode.OneWay,
                StringFormat = " {0}",
                TargetNullValue = string.Empty
            });
        // Bound through the resource observable rather than looked up once, so the note recolours
        // when the theme changes.
        note.Bind(Avalonia.Controls.Documents.TextElement.ForegroundProperty,
            row.GetResourceObservable("TextDimBrush"));
        row.Inlines.Add(note);
        return row;
    });
}
