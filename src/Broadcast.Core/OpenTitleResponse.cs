namespace Broadcast.Core;

/// <summary>A resolved title id plus its detail view.</summary>
public sealed record OpenTitleResponse(string TitleId, TitleResponse Page);
