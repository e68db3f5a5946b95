namespace Zensavex.Application.Services.Accounts;

/// <summary>An entry from a <c>netrc</c>-format credential file.</summary>
public sealed class NetrcEntry
{
    public NetrcEntry(string? login, string password)
    {
        Login = login;
        Password = password;
    }

    /// <summary>The login: the username of the machine, or <c>oauth2</c> where the file is precise about it.</summary>
    public string? Login { get; }

    public string Password { get; }

    public override string ToString() => $"NetrcEntry(Login={Login})";
}

/// <summary>
/// Reads entries from a <c>netrc</c>-format file, which glab already writes and jira-cli can write.
/// </summary>
public static class NetrcFile
{
    /// <summary>
    /// Reads the entry for a host, falling back to a <c>default</c> entry, which is how most hosts are
    /// written. Returns <c>null</c> when neither carries a password.
    /// </summary>
    public static NetrcEntry? Find(string? text, string host)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        // Working on a flat token list means line breaks carry no meaning, as in netrc itself.
        var tokens = Tokens(text);
        NetrcEntry? fallback = null;

        for (var i = 0; i < tokens.Count; i++)
        {
            // A trailing "machine" with nothing after it is ignored rather than read past the end.
            var isMachine = tokens[i] == "machine" && i + 1 < tokens.Count;
            var isDefault = tokens[i] == "default";
            if (!isMachine && !isDefault)
            {
                continue;
            }

            // The machine name is consumed here, so the inner loop starts on the first keyword
            // after it.
            var machine = isMachine ? tokens[++i] : null;
            string? login = null;
            string? password = null;

            // An entry's keywords run until the next machine or default, or the end of the tokens.
            while (i + 1 < tokens.Count && tokens[i + 1] is not ("machine" or "default"))
            {
                i++;
                if (i + 1 >= tokens.Count)
                {
                    // A keyword with no value after it.
                    break;
                }

                // Unknown keywords are skipped one token at a time; their value is then read as a
                // keyword, which only matters if it equals one.
                switch (tokens[i])
                {
                    case "login":
                        login = tokens[++i];
                        break;
                    case "password":
                        password = tokens[++i];
                        break;
                    case "account":
                        i++;
                        break;
                }
            }

            // An entry without a password is skipped entirely, even if its machine matches the
            // host.
            if (password is null)
            {
                continue;
            }

            NetrcEntry entry = new(login, password);
            // Host names are compared case-insensitively; the first matching machine with a
            // password wins.
            if (machine is not null && string.Equals(machine, host, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }

            // Only the first default with a password is kept, and it is used only if no machine
            // matches.
            if (isDefault && fallback is null)
            {
                fallback = entry;
            }
        }

        return fallback;
    }

    /// <summary>Splits on whitespace, dropping comments and <c>macdef</c> bodies, which hold shell rather than assignments.</summary>
    private static List<string> Tokens(string text)
    {
        List<string> tokens = [];
        var inMacro = false;

        // Splitting on '\n' and dropping '\r' as whitespace handles both line-ending styles.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (inMacro)
            {
                // A macro ends at the first blank line, not at a keyword, so no per-token handling.
                if (trimmed.Length == 0)
                {
                    inMacro = false;
                }

                continue;
            }

            // Only whole-line comments are recognised; a '#' after a token stays part of the token
            // text.
            if (trimmed.StartsWith('#'))
            {
                continue;
            }

            foreach (var token in trimmed.Split([' ', '\t', '\r'], StringSplitOptions.RemoveEmptyEntries))
            {
                // Tokens after macdef on the same line, including the macro name, are dropped
                // along with the body.
                if (token == "macdef")
                {
                    inMacro = true;
                    break;
                }

                tokens.Add(token);
            }
        }

        return tokens;
    }
}
