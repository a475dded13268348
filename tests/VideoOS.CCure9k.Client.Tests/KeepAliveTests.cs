using System;
using System.Threading.Tasks;
using Xunit;

namespace VideoOS.CCure9k.Client.Tests
{
    // A class of its own, so that its wait runs beside the other tests.
    public class KeepAliveTests
    {
        [Fact]
        public async Task ASignedInClientKeepsItsSessionAlive()
        {
            await using var host = await VictorWebServiceHost.StartAsync();
            using var client = host.CreateClient();
            await client.LoginAsync();

            // At 90 s exactly one keep-alive has been sent; a second is due only at 170 s.
            await Task.Delay(TimeSpan.FromSeconds(90)); // one keep-alive every 85 s
            Assert.Equal(1, host.KeepAlives);
        }
    }
}
