/*
 * Turns a remote business error into an exception whose Message is cleaned for users, while Code
 * and Detail keep the raw values. Regex passes strip error-code labels and TW identifiers, then a
 * generic retry text covers an empty result.
 */
using System;
using System.Text.RegularExpressions;

namespace CyteVel.Services;

public sealed class ApiBusinessException : InvalidOperationException
{
    public ApiBusinessException(string code, string message, string detail = "")
        : base(BuildMessage(code, message, detail))
    {
        Code = code;
        Detail = detail;
    }

    public string Code { get; }

    public string Detail { get; }

    private static string BuildMessage(string code, string message, string detail)
    {
        return SanitizeUserFacingApiMessage(message);
    }

    private static string SanitizeUserFacingApiMessage(string message)
    {
        var clean = string.IsNullOrWhiteSpace(message)
            ? "请求失败，请稍后重试。"
            : message.Trim();

        // Example: "错误码: 1001 上传失败" becomes "上传失败".
        clean = Regex.Replace(
            clean,
            @"^\s*(错误码|错误代码|code|errcode)\s*[:：=：-]?\s*[-\w]+\s*",
            string.Empty,
            RegexOptions.IgnoreCase);
        clean = Regex.Replace(
            clean,
            @"服务端返回错误，?\s*code\s*=\s*[-\w]+[，,。.；;]?\s*",
            "请求失败，请稍后重试。",
            RegexOptions.IgnoreCase);
        // Later in the text a label counts only with a separator, so "the code sent" stays.
        clean = Regex.Replace(
            clean,
            @"\s*(错误码|错误代码|code|errcode)\s*[:：=：-]\s*[-\w]+\s*",
            string.Empty,
            RegexOptions.IgnoreCase);
        // Removes whole-word identifiers such as "TW-42" anywhere in the text.
        clean = Regex.Replace(clean, @"\bTW-\d+\b", string.Empty, RegexOptions.IgnoreCase);
        // The removals can leave double spaces or spaces at the ends, so runs collapse to one
        // space.
        clean = Regex.Replace(clean, @"\s{2,}", " ").Trim();

        // Falls back when the stripping left nothing readable.
        return !string.IsNullOrWhiteSpace(clean)
            ? clean
            : "请求失败，请稍后重试。";
    }
}
