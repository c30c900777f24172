/*
 * Keeps the last feature-flag configuration fetched with the GrayControl command. Current is null
 * until the first successful RefreshAsync; a failed refresh keeps the previous value.
 */
using CyteVel.Models;

namespace CyteVel.Services;

public static class GrayControlService
{
    public static GrayControlConfig? Current { get; private set; }

    public static async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Current = await AiComicDramaApiClient.GetGrayControlAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            AppLogger.Error("GrayControlService.RefreshAsync failed.", ex);
        }
    }
}
