/*
 * Pins the text ApiBusinessException shows users: code labels, bare codes and tokens such as
 * "TW-42" are stripped from the message, a fixed retry sentence replaces a message with nothing
 * readable left, and Code and Detail keep what was passed.
 */
using CyteVel.Services;
using Xunit;

namespace CyteVel.Tests;

public class ApiBusinessExceptionTests
{
    [Fact]
    public void Message_DropsCodeLabelsAndIdentifiers_KeepsRawValues()
    {
        var exception = new ApiBusinessException("1001", "错误码: 1001 上传失败 TW-42", "raw detail");

        Assert.Equal("上传失败", exception.Message);
        Assert.Equal("1001", exception.Code);
        Assert.Equal("raw detail", exception.Detail);
    }

    [Fact]
    public void Message_FallsBackWhenNothingReadableIsLeft()
    {
        Assert.Equal("请求失败，请稍后重试。", new ApiBusinessException("1", "  ").Message);
        Assert.Equal("请求失败，请稍后重试。", new ApiBusinessException("1", "code=500").Message);
    }

    [Fact]
    public void Message_KeepsTheWordCodeInASentenceAndRewritesTheServerErrorWording()
    {
        // A plain sentence keeps the word "code", but a server-error phrase ending in code=500
        // gets the fallback as a whole, not its Chinese part alone.
        Assert.Equal("Enter the code sent to your phone", new ApiBusinessException("1", "Enter the code sent to your phone").Message);
        Assert.Equal("请求失败，请稍后重试。", new ApiBusinessException("1", "服务端返回错误，code=500").Message);
    }
}
