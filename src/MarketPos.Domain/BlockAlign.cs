/*
 * Three horizontal alignment values; Left is the zero default.
 */
namespace MarketPos.Domain;

public enum BlockAlign
{
    Left,
    Center,
    Right,
}
