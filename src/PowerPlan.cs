namespace Syrenex;

/// <summary>An installed power plan.</summary>
public sealed record PowerPlan(string Guid, string Name, bool Active);
