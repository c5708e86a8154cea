namespace Talrelix.StandInServer;

internal static class GardaNoRoutes
{
    public static void MapGardaNo(this WebApplication app)
    {
    }
}
