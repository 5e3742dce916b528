namespace CardStudio.Core.Text;

/// <summary>One piece of a parsed text template: text, an inline icon or a line break.</summary>
public abstract record InlineToken;

public sealed record TextToken(string Text) : InlineToken;

/// <summary>An inline <c>[tag]</c> or <c>[tag:colour]</c> icon; the colour is a name or hex, or null.</summary>
public sealed record IconToken(string Tag, string? TintColorOrHex) : InlineToken;

public sealed record LineBreakToken : InlineToken;
