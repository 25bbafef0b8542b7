/*
 * Carries template schema errors as a list; its message joins them with single spaces.
 */
namespace MarketPos.Domain;

public sealed class LabelTemplateSchemaException : Exception
{
    public LabelTemplateSchemaException(IReadOnlyList<string> errors)
        : base(string.Join(" ", errors))
    {
        Errors = errors;
    }

    public IReadOnlyList<string> Errors { get; }
}
