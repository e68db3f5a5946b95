using System.Collections.Generic;

using Zensavex.App.ViewModels;

namespace Zensavex.App.Services;

/// <summary>Everything the shared confirm modal paints.</summary>
public record CatalogConfirmPrompt(
    /// <summary>The window title bar's caption and the screen reader's window name.</summary>
    string WindowTitle,
    /// <summary>The modal's heading, next to the package icon tile.</summary>
    string Heading,
    /// <summary>The label of the modal's primary button, beside Cancel.</summary>
    string ConfirmLabel,
    /// <summary>The picked item's identity fact row.</summary>
    string Identity,
    /// <summary>The preview line under the heading: what the command does, in plain language.</summary>
    string Message,
    /// <summary>The field rows stitched under the identity row.</summary>
    IReadOnlyList<ConfirmFact> Facts,
    /// <summary>The command the modal backs.</summary>
    string Command,
    /// <summary>True when the primary action removes things (Delete): the button paints Destructive beside a plain Cancel.</summary>
    bool Destructive = false,
    /// <summary>The trailing opt-in checkbox's caption; null when there are only the two buttons to choose between.</summary>
    string? CheckboxLabel = null,
    /// <summary>The checkbox's state when the modal opens; the modal only toggles it and reports what was left.</summary>
    bool CheckboxDefault = false,
    /// <summary>An optional bottom-left note; null on every modal without one.</summary>
    string? FooterNote = null);

/// <summary>What the modal handed back: which button closed it, and where the checkbox's tick settled.</summary>
public record CatalogConfirmChoice(bool Confirmed, bool Checked);
