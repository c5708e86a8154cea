namespace Talrelix.StandInServer;

internal static class TalrelixCloudRoutes
{
    public static void MapTalrelixCloud(this WebApplication app)
    {
    }
}
