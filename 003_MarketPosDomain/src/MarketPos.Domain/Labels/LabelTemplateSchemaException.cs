namespace MarketPos.Domain;

public sealed class LabelTemplateSchemaException : Exception
{
    public IReadOnlyList<string> Errors { get; }
}
