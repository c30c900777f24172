/*
 * Tests that the static upload and prompt-expansion entry points reject blank, missing or
 * oversized input, and that the private reply decoder recovers zero-padded DES-ECB JSON. It runs
 * in the stub server collection, so the shared fixture has already set the server URL and config
 * folder.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using CyteVel.Services;
using Xunit;

namespace CyteVel.Tests;

/// <summary>The checks the client makes before it sends anything, and its reply decoding.</summary>
[Collection("stub server")]
public class ClientChecksTests
{
    [Fact]
    public async Task Upload_RefusesAnEmptyPathAMissingFileAndAnOversizedFile()
    {
        var big = Path.Combine(Path.GetTempPath(), $"big-{Guid.NewGuid():N}.png");
        await using (var stream = File.Create(big))
        {
            // Makes the file one byte longer than the megabyte limit, so a strictly-greater-than
            // size check trips on it.
            stream.SetLength(AiComicDramaApiClient.MaxLocalImageUploadMegabytes * 1024L * 1024L + 1);
        }

        await Assert.ThrowsAsync<ArgumentException>(() => AiComicDramaApiClient.UploadLocalImageAsync(" "));
        await Assert.ThrowsAsync<FileNotFoundException>(() => AiComicDramaApiClient.UploadLocalImageAsync(big + ".missing"));
        // Each call gets past the earlier check and fails at a different one: blank path, then
        // missing file, then size.
        await Assert.ThrowsAsync<InvalidOperationException>(() => AiComicDramaApiClient.UploadLocalImageAsync(big));
        File.Delete(big);
    }

    [Fact]
    public async Task ExpandPrompt_RefusesEmptyContent()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => AiScriptGenerationService.ExpandAssetPromptAsync("  "));
    }

    [Fact]
    public void DesReply_DecodesWhenPaddedWithZeros()
    {
        const string key = "sqx1180A";
        const string json = "{\"status\":\"0\",\"descinfo\":\"success\"}";
        using var des = DES.Create();
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.Zeros;
        des.Key = Encoding.UTF8.GetBytes(key);
        var plain = Encoding.UTF8.GetBytes(json);
        var cipher = Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));

        // The decoder is private and static, so it is reached by reflection; the ! turns a renamed
        // method into a NullReferenceException here.
        var decode = typeof(AiComicDramaApiClient).GetMethod("TryDecryptWithFallbacks", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.Equal(json, decode.Invoke(null, new object[] { cipher, key, 1180, "UserPolicyInfo" }));
        // Invoke wraps the decoder's own exception in TargetInvocationException, hence ThrowsAny
        // rather than a specific type.
        Assert.ThrowsAny<Exception>(() => decode.Invoke(null, new object[] { cipher, "wrongkey", 1180, "UserPolicyInfo" }));
    }
}
