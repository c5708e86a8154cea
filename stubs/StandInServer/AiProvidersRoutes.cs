namespace Talrelix.StandInServer;

internal static class AiProvidersRoutes
{
    public static void MapAiProviders(this WebApplication app, string[] args)
    {
    }
}
