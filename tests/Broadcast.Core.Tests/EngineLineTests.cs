using Broadcast.Core;
using Xunit;

public class EngineLineTests
{
    [Fact]
    public void StateLineIsParsed()
    {
        var message = EngineMessage.Parse("""{"type":"state","paired":true,"services":{"hulu":"signed_in"},"current":{"recordingId":"r1","service":"hulu","title":"Show"}}""");
        var state = Assert.IsType<EngineMessage.State>(message).Value;
        Assert.True(state.Paired);
        Assert.Equal(SignInState.SignedIn, state.Services[ServiceId.Hulu]);
        Assert.Equal(ServiceId.Hulu, state.Current!.Service);
    }
}
