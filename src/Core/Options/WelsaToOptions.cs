namespace WelsaTo.Core.Options;

/// <summary>
/// Bound from the "WelsaTo" configuration section.
/// </summary>
public sealed class WelsaToOptions
{
    /// <summary>
    /// Host (and optional port) of the WelsaTo API, turned into an https base URL.
    /// </summary>
    public string ApiDomainName { get; set; } = "localhost:5001";
}
