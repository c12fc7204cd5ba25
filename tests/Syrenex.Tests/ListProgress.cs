namespace Syrenex.Tests;

/// <summary>Collects reports as they are made (Progress&lt;T&gt; would post them later).</summary>
internal sealed class ListProgress : IProgress<string>
{
    public List<string> Reports { get; } = new();

    public void Report(string value) => Reports.Add(value);
}
