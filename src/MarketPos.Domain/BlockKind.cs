/*
 * Four block kinds: text, rule, space and QR; Text is the zero default.
 */
namespace MarketPos.Domain;

public enum BlockKind
{
    Text,
    Rule,
    Space,
    Qr,
}
