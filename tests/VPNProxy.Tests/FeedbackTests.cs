/*
 * Posts a feedback text to the shared backend through both BaseHttpService requests, and checks
 * that the backend recorded it and that both give the same reply.
 */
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
            // The server is shared by all tests, so a fresh Guid makes the text unique and
            // Contains can only match this run's post.
            string text = "The Tokyo node drops every hour " + Guid.NewGuid();

            string reply = await new BaseHttpService(DataAPI.FeedbackApi()).SendPostRequest(DataAPI.FeedbackApi(), text);

            Assert.NotNull(reply);
            Assert.Contains(text, server.Feedback);

            // The form post gives back the server's reply too.
            string url = DataAPI.FeedbackApi();
            int cut = url.LastIndexOf('/');
            Assert.Equal(reply, await new BaseHttpService(url.Substring(0, cut)).Post(text, url.Substring(cut + 1)));
        }
    }
}
