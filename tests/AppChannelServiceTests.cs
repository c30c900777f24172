/*
 * Checks that AppChannelService.Initialize lays a channel file beside the test binaries over the
 * static AppConfig defaults, where the file's AppId is not applied.
 */
using CyteVel.Services;
using Xunit;

namespace CyteVel.Tests;

public class AppChannelServiceTests
{
    [Fact]
    public void Initialize_AppliesChannelFileOverDefaults()
    {
        var path = Path.Combine(AppContext.BaseDirectory, AppChannelService.ChannelFileName);
        // Removes a file left by an earlier run, so the first Initialize sees defaults only.
        File.Delete(path);
        AppChannelService.Initialize();
        Assert.Equal("win", AppConfig.DistributionFrame);
        var defaultAppId = AppConfig.AppId;

        try
        {
            File.WriteAllText(path, "{\"ChannelKey\":\"huawei\",\"Market\":\"huawei\",\"AppId\":7}");
            AppChannelService.Initialize();
            Assert.Equal("huawei", AppConfig.DistributionFrame);
            Assert.Equal("huawei", AppConfig.Market);
            Assert.Equal(defaultAppId, AppConfig.AppId);
        }
        finally
        {
            // AppConfig is static, so the file goes even when an assertion fails.
            File.Delete(path);
        }
    }
}
