using RenneTec;
using Xunit;

namespace Tests
{
    public class ObsalinApiTests
    {
        [Fact]
        public void SettingsComeFromAppConfig()
        {
            Assert.Equal(240, ObsalinApi.getReportInterval());
            Assert.Equal(60, ObsalinApi.getRefreshInterval());
            Assert.Equal("http://localhost:50800/", ObsalinApi.getObsalinReportingServerUrl());
        }
    }
}
