/*
 * Reads membership from the user-rights reply: vipstatus "1" (string or number) is a member.
 * Every rights fetch raises UserRightsRefreshed so open pages update together.
 */
using System.Text.Json;
using CyteVel.Models;

namespace CyteVel.Services;

public static class MembershipStatusService
{
    /// <summary>
    /// Handlers receive a null sender, plus the user id, member flag and display text, all computed
    /// from the same rights object.
    /// </summary>
    public static event EventHandler<MembershipRightsChangedEventArgs>? UserRightsRefreshed;

    public static async Task<bool> IsCurrentUserMemberAsync()
    {
        // A missing session and a logged-out session both return false without requesting rights.
        if (AuthSessionService.Current?.IsLoggedIn != true)
        {
            return false;
        }

        return IsMember(await LegacyLoginApiClient.GetUserRightsAsync());
    }

    /// <summary>
    /// The text comparison is exact, so a number written as 1.0 reads as "1.0" and does not count
    /// as a member.
    /// </summary>
    public static bool IsMember(LegacyLoginApiClient.UserRightsInfo rights) => ReadJsonElementText(rights.VipStatusValue) == "1";

    public static string BuildMembershipText(LegacyLoginApiClient.UserRightsInfo rights)
    {
        return IsMember(rights) ? $"会员有效期至 {rights.VipEndTime}" : "未开通会员";
    }

    public static string ReadJsonElementText(JsonElement element)
    {
        // Null, booleans, objects, arrays and a default (Undefined) element all read as an empty
        // string.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonValueKind.Number => element.GetRawText(),
            _ => string.Empty
        };
    }

    internal static void OnUserRightsRefreshed(LegacyLoginApiClient.UserRightsInfo rights)
    {
        // If there are no subscribers, the null-conditional call skips building the event
        // arguments.
        UserRightsRefreshed?.Invoke(null, new MembershipRightsChangedEventArgs
        {
            UserId = rights.UserId,
            IsMember = IsMember(rights),
            MembershipText = BuildMembershipText(rights)
        });
    }
}
