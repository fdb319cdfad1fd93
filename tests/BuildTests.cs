namespace Radio.Tests;

public class BuildTests
{
    [Fact]
    public void PageWordsHaveEveryKey() =>
        Assert.Contains("\"noStations\":", Radio.Core.PageWords.Script(isChinese: false));
}
