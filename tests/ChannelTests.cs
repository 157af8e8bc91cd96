using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>NetworkManager's channel: the presenter's events through the stand-in relay.</summary>
public class ChannelTests : SceneTest
{
    public ChannelTests(StubServer server) : base(server) { }

    [Fact]
    public void ConnectJoinsTheRoomWithThePasscodeAndDisconnectLeavesIt()
    {
        NetworkManager nm = Join("TA9", "TA9room42");
        nm.RetrieveLatestInfo();
        RunUntil(() => presenter.Take("retrieve info") is string json && json.Contains("\"TA9room42\""));

        nm.Disconnect();
        Thread.Sleep(300);
        presenter.Emit("load", "ta9_maxillary_molar");
        Thread.Sleep(300);
        Frames(3);
        Assert.Null(nm.CurrentNeededAsset);
    }

    [Fact]
    public void LoadSetsTheNeededAssetAndOpensTheViewerFromSceneZero()
    {
        NetworkManager nm = Join();
        presenter.Emit("load", "ta9_maxillary_molar");
        RunUntil(() => SceneManager.GetActiveScene().name == "AR Android");
        Assert.Equal("ta9_maxillary_molar", nm.CurrentNeededAsset);
    }
}
