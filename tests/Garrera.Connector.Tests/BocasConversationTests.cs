using Xunit;
using static Garrera.Gateway.CloudContracts.SocketFrames;

namespace Garrera.Connector.Tests;

public class BocasConversationTests
{
    [Fact]
    public async Task AskForProxyVersion_is_answered_with_the_agent_versions()
    {
        await using var peer = await BocasPeer.StartAsync();

        var answer = await peer.AskAsync<AnswerForProxyVersion>(new AskForProxyVersion());

        Assert.Equal(ThisAssembly.AssemblyFileVersion, answer.ProxyPublishVersion);
        Assert.Equal(Environment.MachineName, answer.MachineName);
        Assert.True(answer.AgentAcceptsConfigCommand);
    }
}
