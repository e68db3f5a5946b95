namespace Zensavex.App.ViewModels;

/// <summary>
/// A name's initial — the first letter or digit of a name, uppercased, or "?" when the name
/// has none — shared by the sidebar avatars and the account surfaces that mirror them.
/// </summary>
public static class AvatarInitial
{
  /// <summary>
  /// The initial of <paramref name="name"/>: its first letter or digit, uppercased, or "?" when
  /// the name is empty or has no letter or digit.
  /// </summary>
  public static string Of(string name)
  {
    // On a string, FirstOrDefault yields '\0' when no character matches, and a null name leaves
    // first null. Both cases end in "?".
    char? first = name?.FirstOrDefault(char.IsLetterOrDigit);
    // '\0' is excluded explicitly because FirstOrDefault returns it for "no match", and it is not
    // a real initial.
    return first is { } character and not '\0'
      ? char.ToUpperInvariant(character).ToString()
      : "?";
  }
}
