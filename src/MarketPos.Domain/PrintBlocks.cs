/*
 * Turns receipt blocks into stored text, one row per block with five pipe-separated fields (kind,
 * alignment, bold, large, then the text or line count), and reads such rows back. Both directions
 * keep at most MaxBlocks blocks and MaxTextLength characters of text. Parse maps unknown kind
 * words to Text and unknown alignment words to Center.
 */
namespace MarketPos.Domain;

/// <summary>
/// Müşteri fişi bloklarını saklanabilir metin olarak serileştirir ve geri okur.
/// </summary>
public static class PrintBlocks
{
    public const int MaxBlocks = 20;
    public const int MaxTextLength = 200;

    /// <summary>
    /// Clean turns pipes and newlines into other characters so a block's text cannot add fields or
    /// rows. A Space block stores its line count clamped to 1–10, so 15 is written as "10".
    /// </summary>
    public static string Serialize(IEnumerable<PrintBlock> blocks) =>
        string.Join('\n', blocks.Take(MaxBlocks).Select(block => string.Join('|',
            block.Kind == BlockKind.Rule ? "cizgi" : block.Kind == BlockKind.Space ? "bosluk" : block.Kind == BlockKind.Qr ? "qr" : "metin",
            block.Align == BlockAlign.Left ? "sol" : block.Align == BlockAlign.Right ? "sag" : "orta",
            block.Bold ? "kalin" : "",
            block.Large ? "buyuk" : "",
            block.Kind == BlockKind.Space ? Math.Clamp(block.Lines, 1, 10).ToString() : Clean(block.Text))));

    public static List<PrintBlock> Parse(string? stored)
    {
        var blocks = new List<PrintBlock>();
        if (string.IsNullOrWhiteSpace(stored)) return blocks;
        foreach (var row in stored.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only added blocks count, so skipped short rows do not use up the limit.
            if (blocks.Count >= MaxBlocks) break;
            var parts = row.Split('|');
            if (parts.Length < 5) continue;
            var kind = parts[0].Trim() switch { "cizgi" => BlockKind.Rule, "bosluk" => BlockKind.Space, "qr" => BlockKind.Qr, _ => BlockKind.Text };
            // Rejoins every field from the fifth on, so a pipe inside the text survives. Rows with
            // fewer than five fields were already skipped.
            var text = string.Join('|', parts[4..]).Trim();
            blocks.Add(new PrintBlock
            {
                Kind = kind,
                Align = parts[1].Trim() switch { "sol" => BlockAlign.Left, "sag" => BlockAlign.Right, _ => BlockAlign.Center },
                Bold = parts[2].Trim() == "kalin",
                Large = parts[3].Trim() == "buyuk",
                Text = kind == BlockKind.Space ? string.Empty : Truncate(text),
                Lines = kind == BlockKind.Space && int.TryParse(text, out var lines) ? Math.Clamp(lines, 1, 10) : 1
            });
        }
        return blocks;
    }

    private static string Clean(string text) => Truncate(text.Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ').Trim());
    private static string Truncate(string text) => text.Length > MaxTextLength ? text[..MaxTextLength] : text;
}
