namespace PridaRio.Engine;

/// <summary>Writes progress lines straight to the console.</summary>
internal sealed class ConsoleProgress : IProgress<string>
{
    /// <summary>
    /// Runs on the caller's thread, unlike Progress&lt;T&gt;, so lines keep their order.
    /// </summary>
    public void Report(string value) => Console.WriteLine(value);
}
