using Zensavex.App.Services;
using Zensavex.Application.Services.ZensavexServer;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.App.ViewModels;

/// <summary>An act the Zensavex account tile can offer, with its label.</summary>
public sealed record ZensavexAccountAction(ZensavexAccountActionKind Kind, string Label, ZensavexSignInTarget? Target = null)
{
  /// <summary>True when this action starts (or restarts) a sign-in.</summary>
  public bool IsSignIn => Kind == ZensavexAccountActionKind.SignIn;

  /// <summary>True when this action checks for an update.</summary>
  public bool IsCheckForUpdates => Kind == ZensavexAccountActionKind.CheckForUpdates;
}

/// <summary>
/// How a Zensavex account is named and what can be done about it, shared by the sidebar tile and the
/// account panel so the two surfaces always agree.
/// </summary>
public static class ZensavexAccountPresentation
{
  /// <summary>The first-sign-in copy: a window headline and a tile before any account is known.</summary>
  public const string SignInTitle = "Sign in to Zensavex";

  /// <summary>The tile's sign-in action: opens the browser for Zensavex Cloud.</summary>
  public const string SignInWithBrowserLabel = "Sign in with browser…";

  /// <summary>Restarts an unfinished sign-in at the account's stored server — <see cref="SignsInAgainToStoredServer"/>.</summary>
  public const string SignInAgainLabel = "Sign in again…";

  /// <summary>The sign-in restart aimed at Zensavex Cloud only, used when the stored server is not one this edition signs in to.</summary>
  public const string SignInToZensavexCloudLabel = "Sign in to Zensavex Cloud…";

  /// <summary>Checks for a newer Zensavex.</summary>
  public const string CheckForUpdatesLabel = "Check for updates…";

  /// <summary>The tail a stored-server restart sentence ends with; replaced by <see cref="SignInToZensavexCloudEnding"/> when the restart goes to Zensavex Cloud only.</summary>
  private const string SignInAgainEnding = " Sign in again.";

  /// <summary>The Zensavex-Cloud-only ending of a restart sentence (see <see cref="SignInAgainEnding"/>).</summary>
  private const string SignInToZensavexCloudEnding = " This version of Zensavex signs in to Zensavex Cloud only.";

  /// <summary>
  /// The name to show for an account — its trimmed user name, or null when that is empty or shaped
  /// like an email (<see cref="IsEmailShaped"/>). Both the sidebar tile and the account panel go
  /// through this, so the two cannot disagree about what an account is called.
  /// </summary>
  public static string? DisplayName(ZensavexServerAccountView view)
  {
    var name = view.UserName?.Trim();
    // A user name that looks like an email is treated as no name. Callers then fall back to
    // NeutralName or to the email for the initial.
    return name is { Length: > 0 } && !IsEmailShaped(name) ? name : null;
  }

  /// <summary>
  /// The account tile's heading: <see cref="DisplayName"/>, else <see cref="NeutralName"/>.
  /// </summary>
  public static string SidebarName(ZensavexServerAccountView view)
  {
    return DisplayName(view) ?? NeutralName;
  }

  /// <summary>
  /// The name to show when no account name is on screen, so every such surface agrees.
  /// </summary>
  public const string NeutralName = "Zensavex account";

  /// <summary>
  /// The account's initial for the avatar: the first letter or digit of its name — <see cref="DisplayName"/>
  /// when a real name is on offer, else the account's own email or user name — uppercased, or "?" when
  /// none of those has a letter or digit.
  /// </summary>
  public static string Initial(ZensavexServerAccountView view)
  {
    return AvatarInitial.Of(DisplayName(view) ?? view.Email ?? view.UserName);
  }

  /// <summary>
  /// True when <paramref name="text"/> is shaped like an email address — one '@' with something
  /// before it and something after it (<see cref="DisplayName"/>). A deliberately plain shape check,
  /// not email validation.
  /// </summary>
  public static bool IsEmailShaped(string text)
  {
    if (string.IsNullOrWhiteSpace(text))
    {
      return false;
    }

    // For example, "a@b" gives at = 1 and length 3, so it counts. "@b" (at = 0) and "a@" (at =
    // last index) both fail. Only the first '@' is examined.
    var at = text.IndexOf('@', StringComparison.Ordinal);
    return at > 0 && at < text.Length - 1;
  }

  /// <summary>
  /// How the server the account is signed in to is named for people — the view's own server label,
  /// otherwise the description of its address.
  /// </summary>
  public static string ServerLabel(ZensavexServerAccountView view)
  {
    // A view-supplied label always wins over the label derived from the address.
    return view.ServerLabel ?? ZensavexCloud.Describe(view.ServerAddress);
  }

  /// <summary>
  /// True when the account is available but its sign-in is unfinished or the server has trouble.
  /// </summary>
  public static bool IsParked(ZensavexServerAccountView view)
  {
    return view.Availability == ZensavexAccountAvailability.Available
      && view.Attention == ZensavexAccountAttention.SignInAgain;
  }

  /// <summary>
  /// True when the account is signed in and the server asks for a newer Zensavex.
  /// </summary>
  public static bool NeedsUpdate(ZensavexServerAccountView view)
  {
    // Only a fully signed-in account is flagged for an app update. An unfinished sign-in is
    // reported as parked instead.
    return view.Availability == ZensavexAccountAvailability.Available
      && view.Phase == ZensavexServerAccountPhase.SignedIn
      && view.Attention == ZensavexAccountAttention.UpdateZensavex;
  }

  /// <summary>
  /// The account's one sentence about its state — the "needs attention" wording — or null when the
  /// account is as it should be. <paramref name="allowCustomServer"/> is whether this edition signs in
  /// to any server, which decides between the two restart sentences — see
  /// <see cref="ZensavexAccountCopy.ParkedSentence"/>.
  /// </summary>
  public static string? AttentionSentence(ZensavexServerAccountView view, bool allowCustomServer, bool isMac)
  {
    // Availability is checked before any parked or update state, so an unavailable account only
    // ever gets its unavailable wording.
    if (view.Availability != ZensavexAccountAvailability.Available)
    {
      var unavailable = ZensavexAccountCopy.UnavailableSentence(view.Availability, isMac);
      // An empty copy string means "nothing to say" and is normalised to null, so callers only
      // test for null.
      return string.IsNullOrEmpty(unavailable) ? null : unavailable;
    }

    if (IsParked(view))
    {
      var sentence = ZensavexAccountCopy.ParkedSentence(view.ParkReason, Origin(view), isMac);
      // A parked sentence that would send the user to the stored server is rewritten when the
      // restart goes to Zensavex Cloud only. It stays in step with the label Action picks. Sentences
      // without the exact ending are left unchanged.
      return !SignsInAgainToStoredServer(view, allowCustomServer) && sentence.EndsWith(SignInAgainEnding, StringComparison.Ordinal)
        ? sentence[..^SignInAgainEnding.Length] + SignInToZensavexCloudEnding
        : sentence;
    }

    return NeedsUpdate(view) ? UpdateSentence(Origin(view)) : null;
  }

  /// <summary>The "update Zensavex" sentence naming the server — <see cref="ZensavexAccountCopy.UpdateSentence"/>.</summary>
  public static string UpdateSentence(ZensavexServerOrigin origin)
  {
    return ZensavexAccountCopy.UpdateSentence(origin);
  }

  /// <summary>
  /// A one- or two-word answer to the tile's alert pip — the thing that's known to be wrong. Null
  /// when there's nothing out of the way.
  /// </summary>
  public static string? AttentionShort(ZensavexServerAccountView view, bool allowCustomServer)
  {
    return view.Availability switch
    {
      ZensavexAccountAvailability.Newer => "Update Zensavex",
      ZensavexAccountAvailability.Unreadable or ZensavexAccountAvailability.Corrupt => "Couldn't read it",
      _ when IsParked(view) => Action(view, allowCustomServer)!.Label.TrimEnd('…'),
      _ when NeedsUpdate(view) => "Update Zensavex",
      _ => null,
    };
  }

  /// <summary>
  /// The one action the account tile offers, or null when there is none: checking for updates when
  /// Zensavex must be updated, a browser sign-in to Zensavex Cloud when the account is unreadable or signed
  /// out, and a sign-in restart when the account is parked.
  /// </summary>
  public static ZensavexAccountAction? Action(ZensavexServerAccountView view, bool allowCustomServer)
  {
    // The order matters. Availability states take precedence over parked and update states,
    // matching AttentionSentence and AttentionShort.
    if (view.Availability == ZensavexAccountAvailability.Newer)
    {
      return CheckForUpdates;
    }

    if (view.Availability == ZensavexAccountAvailability.Corrupt)
    {
      return new ZensavexAccountAction(ZensavexAccountActionKind.SignIn, SignInWithBrowserLabel, ZensavexSignInTarget.ZensavexCloud);
    }

    // A server that needs updating has no action the user can take from this tile.
    if (view.Availability == ZensavexAccountAvailability.Unreadable)
    {
      return null;
    }

    if (IsParked(view))
    {
      return SignsInAgainToStoredServer(view, allowCustomServer)
        ? new ZensavexAccountAction(ZensavexAccountActionKind.SignIn, SignInAgainLabel, ZensavexSignInTarget.StoredServer)
        : new ZensavexAccountAction(ZensavexAccountActionKind.SignIn, SignInToZensavexCloudLabel, ZensavexSignInTarget.ZensavexCloud);
    }

    if (NeedsUpdate(view))
    {
      return CheckForUpdates;
    }

    // Any other phase that is not parked and needs no update, such as signed in, offers nothing.
    return view.Phase == ZensavexServerAccountPhase.SignedOut
      ? new ZensavexAccountAction(ZensavexAccountActionKind.SignIn, SignInWithBrowserLabel, ZensavexSignInTarget.ZensavexCloud)
      : null;
  }

  /// <summary>
  /// Whether the server's web management pages are offered — the account is available, signed in or
  /// with an unfinished sign-in, and the server has a manage-account address.
  /// </summary>
  public static bool OffersManageOnWeb(ZensavexServerAccountView view)
  {
    // The pattern "is … or …" applies to Phase only, so the condition reads as Available AND
    // (SignedIn OR SignInUnfinished).
    var settles = view.Availability == ZensavexAccountAvailability.Available
      && (view.Phase is ZensavexServerAccountPhase.SignedIn || view.Attention == ZensavexAccountAttention.SignInAgain);
    // A server with no manage-account address never offers the web pages, even when the account is
    // signed in.
    return settles && ZensavexLinks.ManageAccountUrl(view.ServerAddress) is not null;
  }

  /// <summary>
  /// The account's one sentence to say about why a sign-in isn't finished: the recorded problem,
  /// trimmed, unless it is empty, equals the device key's problem, or is one of the state sentences
  /// a surface already renders (<see cref="IsStateSentence"/>).
  /// </summary>
  public static string? SignInProblem(ZensavexServerAccountView view)
  {
    if (string.IsNullOrWhiteSpace(view.Problem))
    {
      return null;
    }

    // Trimming happens before the comparisons, so whitespace differences don't stop a duplicate
    // from being suppressed.
    var problem = view.Problem.Trim();

    // The device-key note already says this sentence, so it is not said twice.
    if (string.Equals(problem, view.DeviceKeyProblem?.Trim(), StringComparison.Ordinal))
    {
      return null;
    }

    return IsStateSentence(view, problem) ? null : problem;
  }

  /// <summary>
  /// True when <paramref name="problem"/> is one of the account's state sentences a surface already
  /// renders — the update sentence, the unavailable sentence or the restart sentence — under either
  /// wording (<see cref="SignInProblem"/>).
  /// </summary>
  private static bool IsStateSentence(ZensavexServerAccountView view, string problem)
  {
    // The comparisons below are exact ordinal string equality against freshly built copy. Any
    // change to that copy stops older recorded problems from matching.
    var origin = Origin(view);

    if (problem == ZensavexAccountCopy.UpdateSentence(origin))
    {
      return true;
    }

    // Both wordings, so a record written under either is still recognised as the state.
    foreach (var isMac in (ReadOnlySpan<bool>)[true, false])
    {
      if (problem == ZensavexAccountCopy.UnavailableSentence(view.Availability, isMac))
      {
        return true;
      }

      if (problem == ZensavexAccountCopy.ParkedSentence(view.ParkReason, origin, isMac))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Whether a restart-by-signing-in aims at the account's own server rather than this edition's:
  /// Zensavex Cloud always, and — self-hosted editions only — any user-added server.
  /// </summary>
  private static bool SignsInAgainToStoredServer(ZensavexServerAccountView view, bool allowCustomServer)
  {
    // allowCustomServer makes every server count as stored. Without it, only Zensavex Cloud,
    // recognised by the flag or by its address, restarts at the stored server.
    return view.IsZensavexCloud || ZensavexCloud.Is(view.ServerAddress) || allowCustomServer;
  }

  private static ZensavexServerOrigin Origin(ZensavexServerAccountView view)
  {
    return ZensavexServerOrigin.Of(view.ServerAddress);
  }

  /// <summary>
  /// A single shared instance works because the record is immutable and carries no Target.
  /// </summary>
  private static readonly ZensavexAccountAction CheckForUpdates = new(ZensavexAccountActionKind.CheckForUpdates, CheckForUpdatesLabel);
}
