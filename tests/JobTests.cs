// One test a job of ../shared/JOBS.md, then the branches it rests on: each builds the example's
// scene on a fresh data folder against the stand-in server, reached as the HTTP proxy.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Parallel runs are turned off for the assembly because every test here changes process-wide
/// state: GameObject.scene, HttpClient.DefaultProxy, the UNITY_DATA_DIR variable and Console.Error.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Started once for the class. Port 0 lets the system pick a free port, and after Start, Urls
    /// holds the address that was actually bound.
    /// </summary>
    static readonly string server = StandInServer.Start(new[] { "--urls", "http://127.0.0.1:0" }).Urls.First();
    readonly StringWriter log = new StringWriter();
    readonly string cache;

    /// <summary>
    /// xUnit creates a new instance for each test, so this runs before every test. It points the
    /// proxy back at the shared server, undoing any earlier Serve, and gives the test an empty data
    /// folder.
    /// </summary>
    public JobTests()
    {
        HttpClient.DefaultProxy = new WebProxy(server);
        Environment.SetEnvironmentVariable("UNITY_DATA_DIR", Directory.CreateTempSubdirectory().FullName);
        // This is read after the variable is set, so it creates and returns the cache folder
        // inside the new data folder.
        cache = Application.temporaryCachePath;
        // Debug.Log and Debug.LogError write to Console.Error, so log collects all logging for the
        // asserts below.
        Console.SetError(log);
    }

    Scene Open(params string[] commands)
    {
        var scene = new Scene();
        scene.Start();
        // Asserting on Run makes a mistyped command fail the test instead of silently printing the
        // help.
        foreach (var command in commands) Assert.True(scene.Run(command));
        return scene;
    }

    // Points the app at another stand-in server: the shipped data as changed, its files less the missing ones
    static IDisposable Serve(Action<JsonObject> change, params string[] missing)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Starts from the shipped data and lets the test edit it before it is written, so each
        // change only affects this copy.
        var data = JsonNode.Parse(File.ReadAllText(AppContext.BaseDirectory + "data.json")).AsObject();
        change(data);
        File.WriteAllText(folder + "/data.json", data.ToJsonString());
        Directory.CreateDirectory(folder + "/files");
        // Files named in missing are left out, so the file route of the new server answers 404 for
        // them.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory + "files").Where(file => !missing.Contains(Path.GetFileName(file))))
        {
            File.Copy(file, folder + "/files/" + Path.GetFileName(file));
        }
        // The --data option points the new server at the copy, so its files folder is the one
        // filled above. Disposing it stops that server, and the next test's constructor restores
        // the proxy.
        var other = StandInServer.Start(new[] { "--urls", "http://127.0.0.1:0", "--data", folder + "/data.json" });
        HttpClient.DefaultProxy = new WebProxy(other.Urls.First());
        return other;
    }

    static int Tiles(GameObject content) => content.transform.childCount;

    static void WriteImage(string path, int size)
    {
        // A blank texture of size by size pixels. An 8 by 8 result therefore shows that the cached
        // file was used rather than a download.
        var texture = new Texture2D(size, size);
        File.WriteAllBytes(path, texture.EncodeToPNG());
    }

    [Fact]
    public void StartLoadsTheNotice()
    {
        var scene = Open();
        var screen = scene.Screen();
        Assert.False(scene.verify.canvas.activeSelf);
        Assert.Contains("qrcode: image 64x64", screen);
        Assert.Contains("unityNotice: 欢迎使用AR绘本", screen);
        Assert.Contains("policyState: 我们承诺保护您的个人信息。", screen);
        Assert.Equal(320, scene.verify.tutorial_pic.GetComponent<UnityEngine.UI.Image>().sprite.texture.width);
        Assert.Equal(cache + "/tutorial.mp4", scene.verify.tutorialvideo.GetComponent<VideoPlayer>().url);
        Assert.True(File.Exists(cache + "/tutorial.mp4"));
    }

    [Fact]
    public void CachedTutorialPictureIsReadFromTheCache()
    {
        WriteImage(cache + "/tutorial.jpg", 8);
        Assert.Equal(8, Open().verify.tutorial_pic.GetComponent<UnityEngine.UI.Image>().sprite.texture.width);
    }

    [Fact]
    public void NoticeAnswerNotOkShowsTheError()
    {
        using var other = Serve(data => data.Remove("notice"));
        Assert.Contains("unityNotice: 出错了！", Open().Screen());
    }

    [Fact]
    public void FailedStartDownloadsAreNotKept()
    {
        // All three start files are withheld, so each start download gets a 404. The notice must
        // still show, the video must stay hidden and uncached, and no exception may be logged.
        using var other = Serve(data => { }, "qrcode.jpeg", "tutorial.jpg", "tutorial.mp4");
        var scene = Open("press tutorial");
        Assert.Contains("unityNotice: 欢迎使用AR绘本", scene.Screen());
        Assert.DoesNotContain("tutorialvideo", scene.Screen());
        Assert.False(File.Exists(cache + "/tutorial.mp4"));
        Assert.DoesNotContain("Exception", log.ToString());
    }

    [Fact]
    public void StartWithoutSavedCodeAsksForIt()
    {
        Assert.Contains("warningText: 请输入绘视助手匹配码！", Open().Screen());
    }

    [Fact]
    public void StartWithSavedCodeMatchesBySelf()
    {
        // The code is saved before Open, so Start already finds it.
        PlayerPrefs.SetInt("matchcode", 987654321);
        var scene = Open();
        Assert.Contains("seriesnameText: 月亮船", scene.Screen());
        Assert.Equal(1, Tiles(scene.verify.purchaseContent));
        Assert.Equal(1, Tiles(scene.verify.myproductContent));
    }

    [Fact]
    public void MatchCodeShowsTheTiles()
    {
        var scene = Open("type 123456789", "press matchcode");
        var screen = scene.Screen();
        Assert.Equal(123456789, PlayerPrefs.GetInt("matchcode", 0));
        Assert.Contains("logoButton: on", screen);
        Assert.Contains("Text: 重新匹配", screen);
        Assert.False(scene.verify.matchcodeInput.activeSelf || scene.verify.warningText.activeSelf);
        Assert.Equal(1080, scene.verify.favoritePage.GetComponent<RectTransform>().sizeDelta.x);
        Assert.Equal(new[] { 1, 1, 2 }, new[] { scene.verify.favoriteContent, scene.verify.purchaseContent, scene.verify.myproductContent }.Select(Tiles));
        // Indentation follows Show: canvas at depth 0, page at 1, content at 2, the clone at 3
        // with six spaces, and its texts at 4 with eight.
        Assert.Contains("image(Clone): image 90x120, [button]\n        seriesnameText: 小熊过河\n        bookvolText: 第1册\n        productnoText: NO.1001", screen);
        Assert.Contains("image(Clone): image 60x80, [button]\n        seriesnameText: 森林音乐会", screen);
        Assert.True(File.Exists(cache + "/1001.jpg"));
    }

    [Fact]
    public void CodeOfWrongLengthIsNotSent()
    {
        var scene = Open("type 12345", "press matchcode");
        Assert.Contains("warningText: 匹配码不正确，请重新输入... (red)", scene.Screen());
        Assert.Equal(0, PlayerPrefs.GetInt("matchcode", 0));
        Assert.False(scene.verify.canvas.activeSelf);
    }

    [Fact]
    public void UnknownCodeIsRefused()
    {
        Assert.Contains("warningText: 保存的匹配码不正确，请重新输入...", Open("type 111111111", "press matchcode").Screen());
    }

    [Fact]
    public void MatchingAgainReplacesTheTiles()
    {
        var scene = Open("type 123456789", "press matchcode", "press matchcode");
        Assert.Equal(2, Tiles(scene.verify.myproductContent));
        // Splitting yields one more piece than there are matches, so 4 means 1 + 1 + 2 clones,
        // with the tiles from the first match already removed.
        Assert.Equal(4, scene.Screen().Split("image(Clone)").Length - 1);
    }

    [Fact]
    public void CachedCoverIsReadFromTheCache()
    {
        WriteImage(cache + "/1001.jpg", 8);
        Assert.Contains("image(Clone): image 8x8", Open("type 123456789", "press matchcode").Screen());
    }

    [Fact]
    public void FailedCoverLeavesATileThatWorks()
    {
        // Only the cover of the first product is withheld, so its download fails while tapping the
        // tile still loads the targets.
        using var other = Serve(data => { }, "cover1.jpg");
        var screen = Open("type 123456789", "press matchcode", "tap purchased 0").Screen();
        Assert.Contains("image(Clone): image 2x2, [button]\n        seriesnameText: 小熊过河", screen);
        Assert.Contains("targetInformation: 加载了本作品2个视频", screen);
        Assert.False(File.Exists(cache + "/1001.jpg"));
    }

    [Fact]
    public void UnreachableServerShowsTheRequestError()
    {
        // Binding to port 0 and then stopping the listener leaves a port nobody listens on, so
        // connections are refused. The message comes from GetBaseException in the request stub.
        var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
        closed.Stop();
        Assert.Contains("warningText: Connection refused", Open("type 123456789", "press matchcode").Screen());
    }

    [Fact]
    public void ProductTapLoadsItsTargets()
    {
        var screen = Open("type 123456789", "press matchcode", "tap purchased 0").Screen();
        Assert.Contains("logoButton: off", screen);
        Assert.Contains("productAvator: image 90x120\n    seriesnameText: 小熊过河\n    bookvolText: 第1册\n    productnoText: NO.1001\n    targetInformation: 加载了本作品2个视频", screen);
        // Each target line comes from Screen. Vector3 drops trailing zeros, so a size component of
        // 0.010 prints as 0.01.
        Assert.EndsWith("AR target 11: image 11.jpg, video v11.mp4, size (1.2, 0.01, 0.68)\nAR target 13: image 13.jpg, video v13.mp4, size (0.45, 0.01, 0.8)\n", screen);
        Assert.True(File.Exists(cache + "/v13.mp4"));
    }

    [Fact]
    public void FavoriteIsATrialAndReplacesEarlierTargets()
    {
        var screen = Open("type 123456789", "press matchcode", "tap purchased 0", "tap favorites 0").Screen();
        // EndsWith requires that targets 11 and 13 are gone from every tracker and that only the
        // two targets of the favorite follow.
        Assert.EndsWith("\n    targetInformation: 试看作品2个视频\nAR target 21: image 21.jpg, video v21.mp4, size (1.2, 0.01, 0.68)\nAR target 22: image 22.jpg, video v22.mp4, size (1.2, 0.01, 0.68)\n", screen);
    }

    [Fact]
    public void FailedDownloadsSkipTheirItemOnly()
    {
        // The second item's image is renamed to a file the server lacks, and v23.mp4 is withheld,
        // so two downloads fail. Only targets 21 and 24 may remain, and no exception may be
        // logged.
        using var other = Serve(data => data["products"]["2"]["items"][1]["image"] = "gone.jpg", "v23.mp4");
        var screen = Open("type 987654321", "press matchcode", "tap purchased 0").Screen();
        Assert.EndsWith("加载了本作品2个视频\nAR target 21: image 21.jpg, video v21.mp4, size (1.2, 0.01, 0.68)\nAR target 24: image 24.jpg, video v24.mp4, size (1.2, 0.01, 0.68)\n", screen);
        Assert.False(File.Exists(cache + "/v23.mp4"));
        Assert.DoesNotContain("Exception", log.ToString());
    }

    [Fact]
    public void ProductWithNoItemsSaysSo()
    {
        var screen = Open("type 123456789", "press matchcode", "tap owned 1").Screen();
        Assert.Contains("targetInformation: 本作品还没有上传绘本视频", screen);
        Assert.DoesNotContain("AR target", screen);
    }

    [Fact]
    public void TokenNotIssuedIsLogged()
    {
        var scene = Open("type 123456789", "press matchcode");
        PlayerPrefs.SetInt("matchcode", 111111111);
        Assert.True(scene.Run("tap purchased 0"));
        // The detail route answers 401 for a token it did not issue, and the request stub words
        // that error as "HTTP/1.1 401 ...".
        Assert.Contains("HTTP/1.1 401", log.ToString());
        Assert.DoesNotContain("productAvator", scene.Screen());
    }

    [Fact]
    public void PrivacyOpensClosesAndSwitches()
    {
        var scene = Open("press tutorial", "press privacy");
        Assert.Contains("poliacyText: 隐私政策：", scene.Screen());
        Assert.False(scene.verify.tutorialvideo.activeSelf);
        scene.Run("press privacy");
        Assert.DoesNotContain("poliacyText", scene.Screen());
        Assert.Contains("qrcode: image", scene.Screen());
        scene.Run("press agreement");
        scene.Run("press privacy");
        Assert.Contains("poliacyText: 隐私政策：", scene.Screen());
    }

    [Fact]
    public void AgreementOpensAndCloses()
    {
        var scene = Open("press agreement");
        Assert.Contains("poliacyText: 服务协议：", scene.Screen());
        scene.Run("press agreement");
        Assert.DoesNotContain("poliacyText", scene.Screen());
    }

    [Fact]
    public void TutorialPlaysAndCloses()
    {
        var scene = Open("press privacy", "press tutorial");
        Assert.Contains("tutorialvideo: video tutorial.mp4 playing", scene.Screen());
        Assert.DoesNotContain("qrcode", scene.Screen());
        Assert.DoesNotContain("poliacyText", scene.Screen());
        scene.Run("press tutorial");
        Assert.DoesNotContain("tutorialvideo", scene.Screen());
        Assert.False(scene.verify.tutorialvideo.GetComponent<VideoPlayer>().isPlaying);
        Assert.Contains("qrcode: image", scene.Screen());
    }

    [Fact]
    public void TutorialWithoutVideoShowsThePicture()
    {
        var scene = Open();
        // The cached video is removed after Start, before the tutorial is pressed.
        File.Delete(cache + "/tutorial.mp4");
        scene.Run("press tutorial");
        Assert.Contains("tutorial_pic: image 320x180", scene.Screen());
        Assert.DoesNotContain("tutorialvideo", scene.Screen());
    }

    [Fact]
    public void PlayPauseToggles()
    {
        var scene = Open("press tutorial", "press playpause");
        Assert.Contains("video tutorial.mp4 paused", scene.Screen());
        scene.Run("press playpause");
        Assert.Contains("video tutorial.mp4 playing", scene.Screen());
    }

    [Fact]
    public void PlaceholderKeyIsReported()
    {
        Open();
        // The Key field of EasyARBehaviour is left at its default, and this error text is expected
        // in the log.
        Assert.Contains("Error: Please enter KEY first! <EASYAR_LICENSE_KEY>", log.ToString());
    }
}
