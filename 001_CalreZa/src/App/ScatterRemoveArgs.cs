using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DORROLIX.Shared.ScatterRemove;

namespace App;

/// <summary>
/// A removal request that a second instance passes over the pipe, in the form of the uninstall
/// command that ScatterArpRegistry registers: <c>--remove-scatter "&lt;remover exe&gt;"</c>,
/// optionally followed by <c>--quiet</c>. Anything before the switch, such as the program
/// name, is ignored.
/// </summary>
internal sealed class ScatterRemoveArgs
{
    private const string RemoveSwitch = "--remove-scatter";
    private const string QuietSwitch = "--quiet";

    private readonly string productId;
    private readonly bool quiet;

    private ScatterRemoveArgs(string productId, bool quiet)
    {
        this.productId = productId;
        this.quiet = quiet;
    }

    /// <summary>The product installed in the remover's folder; empty when no product is known there.</summary>
    internal string Target() => productId;

    internal bool Silent() => quiet;

    /// <summary>False when the line holds no removal switch followed by a path.</summary>
    internal static bool TryParseLine(string? line, out ScatterRemoveArgs? args)
    {
        args = null;
        if (string.IsNullOrWhiteSpace(line))
            return false;

        List<string> tokens = Tokenize(line);
        int at = tokens.FindIndex(t => string.Equals(t, RemoveSwitch, StringComparison.OrdinalIgnoreCase));
        if (at < 0 || at + 1 >= tokens.Count || tokens[at + 1].StartsWith("--", StringComparison.Ordinal))
            return false;

        bool isQuiet = tokens.Skip(at + 2).Any(t => string.Equals(t, QuietSwitch, StringComparison.OrdinalIgnoreCase));
        args = new ScatterRemoveArgs(ResolveProductId(tokens[at + 1]), isQuiet);
        return true;
    }

    /// <summary>The uninstall entry recorded for the remover's folder names the product.</summary>
    private static string ResolveProductId(string removerExePath)
    {
        try
        {
            string? folder = Path.GetDirectoryName(Path.GetFullPath(removerExePath));
            if (string.IsNullOrEmpty(folder))
                return string.Empty;

            string? registered = ScatterArpRegistry.TryGetProductIdForInstallLocation(folder);
            if (!string.IsNullOrWhiteSpace(registered))
                return registered;
        }
        catch (Exception ex)
        {
            Logger.Log(ex.Message, false);
        }

        return string.Empty;
    }

    /// <summary>Splits on white space; a double-quoted part is one token, without its quotes.</summary>
    private static List<string> Tokenize(string line)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        bool pending = false;
        foreach (char c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
                pending = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (pending)
                    tokens.Add(current.ToString());
                current.Clear();
                pending = false;
            }
            else
            {
                current.Append(c);
                pending = true;
            }
        }

        if (pending)
            tokens.Add(current.ToString());
        return tokens;
    }
}
