/*
 * Checks that BlockingEventSender delivers through the given handler and blocks until done: a
 * success posts one event to /mp/collect, a 503 surfaces as HttpRequestException, and a reply
 * slower than the timeout surfaces as TimeoutException.
 */
using System.Net;
using Xunit;
using static QuareFen.GA4Analytics.Tests.TestSupport;

namespace QuareFen.GA4Analytics.Tests;

public class BlockingEventSenderTests
{
    [Fact]
    public void Send_Delivers_ThrowsOnErrorStatus_AndOnTimeout()
    {
        var handler = new FakeGa4Handler();
        var sender = new BlockingEventSender(handler);
        var timeout = TimeSpan.FromSeconds(5);

        sender.Send(Request("print", TimeProvider.System), Config, timeout);
        Assert.Equal("print", (string)handler.PostedEvents.Single()["name"]);
        Assert.Equal("/mp/collect?measurement_id=G-TEST&api_secret=secret", handler.Requests.Single().Uri.PathAndQuery);

        handler.Respond = FakeGa4Handler.Fail;
        Assert.Throws<HttpRequestException>(() => sender.Send(Request("print", TimeProvider.System), Config, timeout));

        handler.Respond = async (_, token) =>
        {
            // The delay ends only when the sender cancels the request, so the 100 ms timeout is
            // the only way out.
            await Task.Delay(Timeout.Infinite, token);
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        };
        Assert.Throws<TimeoutException>(() =>
            sender.Send(Request("print", TimeProvider.System), Config, TimeSpan.FromMilliseconds(100)));
    }
}
