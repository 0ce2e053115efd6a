// What Unity's editor scene and player would do: lays out the objects that the scripts are given or
// find, wires the buttons, and shows what a user would see of them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EasyAR;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// The host builds one Scene, calls Start once, then calls Run for each command and Screen to
/// print. Each step that can destroy objects is followed by EndFrame, so objects queued for removal
/// are gone before Screen lists the scene.
/// </summary>
public class Scene
{
    public readonly matchcodeVerify verify;
    readonly GameObject template;
    /// <summary>
    /// Buttons are keyed by the name given to Press, which is the name the press command looks up.
    /// A second Press with the same name replaces the first entry.
    /// </summary>
    readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
    /// <summary>
    /// Maps the list word of the tap command (favorites, purchased, owned) to the content object
    /// whose children are the tiles. For example, "tap owned 1" taps the second child of
    /// myproductContent.
    /// </summary>
    readonly Dictionary<string, GameObject> lists = new Dictionary<string, GameObject>();

    public Scene()
    {
        // Starts from an empty scene
        GameObject.scene.ForEach(UnityEngine.Object.Destroy);
        UnityEngine.Object.EndFrame();

        verify = new GameObject("manager").AddComponent<matchcodeVerify>();
        var ui = Make("Canvas", null);
        ui.AddComponent<Canvas>();
        verify.matchcodeInput = Make("matchcodeInput", ui);
        verify.matchcodeText = Label("Text", verify.matchcodeInput);
        // The listener passes an empty string. The code the user typed is held in matchcodeText,
        // which the type command sets.
        Press("matchcode", verify.matchcodeInput, () => verify.matchcode(""));
        // Objects created inactive here are left out of Screen, together with all their children,
        // until something activates them.
        verify.warningText = Label("warningText", ui, false).gameObject;
        verify.logoButton = Make("logoButton", ui, false);
        verify.logoButton.AddComponent<Toggle>();
        verify.rematch = Make("rematch", ui, false);
        verify.rematchText = Label("Text", verify.rematch).gameObject;
        verify.unityNotice = Label("unityNotice", ui).gameObject;
        verify.policyState = Label("policyState", ui).gameObject;
        verify.qrcode = Make("qrcode", ui);
        // The image starts disabled, and Show lists an image only when it is enabled and has a
        // sprite.
        verify.qrcode.AddComponent<Image>().enabled = false;
        // Press registers the button under the given name for the press command, and the script
        // also keeps the privacy button's GameObject.
        verify.privacyButton = Press("privacy", ui, verify.privacyContent).gameObject;
        Press("agreement", ui, verify.agreementContent);
        Press("tutorial", ui, verify.tutorialContent);
        Press("playpause", ui, verify.playPause);
        verify.poliacyView = Make("poliacyView", ui, false);
        verify.poliacyText = Label("poliacyText", verify.poliacyView);
        verify.tutorial_pic = Make("tutorial_pic", ui, false);
        verify.tutorial_pic.AddComponent<Image>();
        verify.tutorialvideo = Make("tutorialvideo", ui, false);
        verify.tutorialvideo.AddComponent<VideoPlayer>();

        // A second root canvas, separate from the UI canvas, that holds the three pages of tiles.
        verify.canvas = Make("canvas", null);
        verify.canvas.AddComponent<Canvas>();
        verify.canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(1080, 1920);
        verify.favoritePage = Make("favoritePage", verify.canvas);
        // The chained assignment makes one object both the script's content field and the target
        // list of the tap command.
        verify.favoriteContent = lists["favorites"] = Make("favoriteContent", verify.favoritePage);
        verify.purchasedPage = Make("purchasedPage", verify.canvas);
        verify.purchaseContent = lists["purchased"] = Make("purchaseContent", verify.purchasedPage);
        verify.myproductPage = Make("myproductPage", verify.canvas);
        verify.myproductContent = lists["owned"] = Make("myproductContent", verify.myproductPage);

        // The tile template, a prefab: not shown
        verify.image = template = Tile(Make("image", null));
        template.AddComponent<Button>();
        template.AddComponent<LorbevanAR>();

        var avatorCanvas = Make("CanvasAvator", null);
        // While this Canvas is disabled, Show skips the whole avatar tree.
        avatorCanvas.AddComponent<Canvas>().enabled = false;
        Label("targetInformation", Tile(Make("productAvator", avatorCanvas)));

        var ar = Make("ARCamera", null);
        ar.AddComponent<EasyARBehaviour>();
        // In this stub AddComponent runs Awake at once, so adding the tracker registers it with
        // ARBuilder.Instance, which is where Screen reads the AR targets from.
        ar.AddComponent<ImageTrackerBehaviour>();
        ar.AddComponent<HelloARVideo>();
    }

    public void Start()
    {
        verify.Start();
        // Ends the first frame so that objects destroyed during Start are gone before the first
        // Screen.
        UnityEngine.Object.EndFrame();
    }

    // One typed command: type TEXT, press NAME, tap LIST N; false when it is none of them
    public bool Run(string command)
    {
        // Splits into at most two parts: "tap purchased 0" gives words ["tap", "purchased 0"], arg
        // "purchased 0" and tap ["purchased", "0"]. An empty command gives words [""] and matches
        // no branch.
        var words = command.Trim().Split(' ', 2);
        var arg = words.Length > 1 ? words[1] : "";
        var tap = arg.Split(' ');
        // The type command sets the text directly and runs nothing else. The press command needs a
        // name registered by Press. The tap command needs a known list and an index below that
        // list's child count, so "tap owned 2" with two tiles returns false and the host prints
        // the help.
        if (words[0] == "type") verify.matchcodeText.text = arg;
        else if (words[0] == "press" && buttons.ContainsKey(arg)) buttons[arg].onClick.Invoke();
        else if (words[0] == "tap" && tap.Length == 2 && lists.ContainsKey(tap[0]) && int.TryParse(tap[1], out var n) && n >= 0 && n < lists[tap[0]].transform.childCount)
            lists[tap[0]].transform.GetChild(n).GetComponent<Button>().onClick.Invoke();
        else return false;
        // The frame ends only for accepted commands, which removes anything the handlers
        // destroyed.
        UnityEngine.Object.EndFrame();
        return true;
    }

    // Each shown object, one line each, then the AR targets
    public string Screen()
    {
        var screen = new StringBuilder("----\n");
        // Only root objects are walked here: Show recurses into the children, and the template is
        // excluded by reference.
        foreach (var go in GameObject.scene.Where(go => go.transform.parent == null && go != template)) Show(go, 0, screen);
        // Targets are collected from every tracker registered in ARBuilder. A size such as (1.2,
        // 0.01, 0.68) is printed through Vector3's own format.
        foreach (var target in ARBuilder.Instance.ImageTrackerBehaviours.SelectMany(tracker => tracker.Targets))
        {
            screen.AppendLine($"AR target {target.Name}: image {Path.GetFileName(target.Path)}, video {Path.GetFileName(target.video)}, size {target.videoSize}");
        }
        return screen.ToString();
    }

    void Show(GameObject go, int depth, StringBuilder screen)
    {
        // An inactive object or a disabled Canvas hides its whole subtree. Checking activeSelf is
        // enough, because the recursion stops at any hidden parent.
        if (!go.activeSelf || go.GetComponent<Canvas>()?.enabled == false) return;
        var seen = new List<string>();
        var text = go.GetComponent<Text>();
        // Text is marked red only when all four components exactly equal Color.red.
        if (text != null && text.text != "") seen.Add(text.text + (text.color.Equals(Color.red) ? " (red)" : ""));
        var image = go.GetComponent<Image>();
        if (image != null && image.enabled && image.sprite != null) seen.Add($"image {image.sprite.texture.width}x{image.sprite.texture.height}");
        if (go.GetComponent<Button>() != null) seen.Add("[button]");
        var toggle = go.GetComponent<Toggle>();
        if (toggle != null) seen.Add(toggle.isOn ? "on" : "off");
        var video = go.GetComponent<VideoPlayer>();
        if (video != null) seen.Add($"video {Path.GetFileName(video.url)} {(video.isPlaying ? "playing" : "paused")}");
        // An object with nothing to show prints no line, but its children are still walked one
        // level deeper. At depth 3, for example, the line is indented by six spaces.
        if (seen.Count > 0) screen.AppendLine(new string(' ', depth * 2) + go.name + ": " + string.Join(", ", seen));
        for (int i = 0; i < go.transform.childCount; i++) Show(go.transform.GetChild(i).gameObject, depth + 1, screen);
    }

    static GameObject Make(string name, GameObject parent, bool active = true)
    {
        var go = new GameObject(name);
        // A null parent leaves the object as a root of the scene.
        go.transform.SetParent(parent?.transform);
        go.SetActive(active);
        return go;
    }

    static Text Label(string name, GameObject parent, bool active = true) => Make(name, parent, active).AddComponent<Text>();

    // An image with the three texts of a product
    static GameObject Tile(GameObject tile)
    {
        tile.AddComponent<Image>();
        foreach (var name in new[] { "seriesnameText", "bookvolText", "productnoText" }) Label(name, tile);
        return tile;
    }

    Button Press(string name, GameObject parent, Action onClick)
    {
        // The indexer overwrites, so when two buttons share one name, only the last one can be
        // pressed.
        var button = buttons[name] = Make(name, parent).AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }
}
