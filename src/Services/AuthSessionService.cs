/*
 * Holds the signed-in session and keeps it across starts in the user's app-data folder
 * (CyteVel/session.json). EnsureLoggedInAsync signs in as a visitor through the legacy
 * VisitorLogin command when nobody is signed in; Clear signs out. SessionChanged fires on both.
 */
using System.IO;
using System.Text.Json;

namespace CyteVel.Services;

public sealed class AuthSession
{
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Avatar { get; set; } = string.Empty;
    public string Sid { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string OpenId { get; set; } = string.Empty;
    public string UnionId { get; set; } = string.Empty;
    public bool NeedsAccountBinding { get; set; }
    /// <summary>
    /// Both UserId and Token must be non-blank. Sid, OpenId and the other fields play no part in
    /// this check.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(UserId) && !string.IsNullOrWhiteSpace(Token);
}

public static class AuthSessionService
{
    /// <summary>
    /// Read from disk once, when the type is first used. A missing or unreadable file leaves no
    /// session.
    /// </summary>
    private static AuthSession? current = Load();

    public static event EventHandler? SessionChanged;

    public static AuthSession? Current => current;

    internal static string SessionFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyteVel", "session.json");

    public static async Task<AuthSession> EnsureLoggedInAsync(CancellationToken cancellationToken = default)
    {
        // A session loaded from disk is reused without asking the server whether its token still
        // works.
        if (current?.IsLoggedIn == true)
        {
            return current;
        }

        var param = new Dictionary<string, object?> { ["deviceid"] = DeviceIdentityService.GetDeviceId() };
        // A response without Data throws, so this method never returns null.
        var session = (await AiComicDramaApiClient.SendLegacyAsync<AuthSession>(1010, "VisitorLogin", param, cancellationToken)).Data
            ?? throw new InvalidOperationException("游客登录失败。");
        // Only the user id is logged, not the token.
        AppLogger.Info($"AuthSessionService visitor login. userId={session.UserId}");
        SetSession(session);
        return session;
    }

    /// <summary>
    /// Updates memory first, then the file, then raises the event. If the file write throws,
    /// Current already holds the new session but SessionChanged does not fire.
    /// </summary>
    public static void SetSession(AuthSession session)
    {
        current = session;
        Directory.CreateDirectory(Path.GetDirectoryName(SessionFilePath)!);
        File.WriteAllText(SessionFilePath, JsonSerializer.Serialize(session));
        // The sender is null because the service is static. Handlers should read Current rather
        // than the sender.
        SessionChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void Clear()
    {
        current = null;
        File.Delete(SessionFilePath);
        SessionChanged?.Invoke(null, EventArgs.Empty);
    }

    private static AuthSession? Load()
    {
        try
        {
            // A corrupt file is logged and treated as signed out, so the next EnsureLoggedInAsync
            // signs in as a visitor again.
            return File.Exists(SessionFilePath) ? JsonSerializer.Deserialize<AuthSession>(File.ReadAllText(SessionFilePath)) : null;
        }
        catch (Exception ex)
        {
            AppLogger.Error("AuthSessionService load failed.", ex);
            return null;
        }
    }
}
