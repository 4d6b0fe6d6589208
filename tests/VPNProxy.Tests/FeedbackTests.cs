using System;
using System.Threading.Tasks;
using DrariLio;
using VPNProxy.Tool;
using Xunit;

namespace VPNProxy.Tests
{
    public class FeedbackTests
    {
        [Fact]
        public async Task TheFeedbackReachesTheBackend()
        {
            var server = Backend.Start();
            string text = "The Tokyo node drops every hour " + Guid.NewGuid();

            string reply = await new BaseHttpService(DataAPI.FeedbackApi()).SendPostRequest(DataAPI.FeedbackApi(), text);

            Assert.NotNull(reply);
            Assert.Contains(text, server.Feedback);
        }
    }
}
