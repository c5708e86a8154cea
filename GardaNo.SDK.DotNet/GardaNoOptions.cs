namespace GardaNo.SDK.DotNet;

public sealed class GardaNoOptions
{
    public Uri? BaseUrl { get; set; }
    public string? AppKey { get; set; }
    public string? PublicApiKey { get; set; }
    public GardaNoSettings Settings { get; } = new();
}
