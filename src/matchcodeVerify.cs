/*
 * Verifies a numeric match code against a web service and fills three scrollable lists (favorites,
 * purchased, owned) with product cover cards. Start hides the main canvas and starts LoadNotice,
 * then either resubmits a code saved in PlayerPrefs or prompts the user to type one. matchcode
 * hands the code to GetData; on success GetData stores the returned code, shows the canvas, clears
 * the lists and spawns one card per item, and a LoadImage coroutine fills each card. LoadNotice
 * separately fetches a QR image and the notice texts, then starts the tutorial picture and video
 * downloads, each cached under temporaryCachePath and reused when the file exists. privacyContent,
 * agreementContent and tutorialContent share the poliacyShow and tutorialShow flags, so the text
 * panel and the tutorial are never open together.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System;
using System.IO;
using UnityEngine.Video;
using System.Linq;
using System.Text.RegularExpressions;

public class matchcodeVerify : MonoBehaviour
{
    public GameObject matchcodeInput;
    public Text matchcodeText;
    public GameObject warningText;
    public GameObject canvas;
    public GameObject logoButton;
    public GameObject image;
    public GameObject favoritePage;
    public GameObject favoriteContent;
    public GameObject purchasedPage;
    public GameObject purchaseContent;
    public GameObject myproductPage;
    public GameObject myproductContent;
    public GameObject rematch;
    public GameObject unityNotice;
    public GameObject tutorial_pic;
    public GameObject tutorialvideo;        //声明VIDEO控件
    /// <summary>
    /// Holds the object tagged "mp4", which GetData looks up and destroys when a match succeeds.
    /// </summary>
    GameObject mp4;                         //实例video
    public GameObject policyState;
    public GameObject privacyButton;
    public GameObject poliacyView;
    public Text poliacyText;
    public GameObject qrcode;
    public GameObject rematchText;

    /// <summary>
    /// The verification and notice endpoints take form POSTs; qrcodeurl is the QR image, and
    /// tempurl is the cover used when a product's cover URL is null.
    /// </summary>
    string url = "http://www.matchservice.example/api/june/v1/matchcodeverify";
    string noticeurl = "http://www.matchservice.example/api/june/v1/unitynotice";
    string qrcodeurl = "http://image.matchservice.example/qrcode.jpeg";
    string tempurl = "http://image.matchservice.example/HStemp01.jpg";

    /// <summary>
    /// These stay empty until LoadNotice gets a 200 response, so the text panel shows empty text
    /// before then.
    /// </summary>
    private string privacy = String.Empty;
    private string agreement = String.Empty;
    private string tutorial_text = String.Empty;
    /// <summary>
    /// Set by LoadTutorialVideo. tutorialContent plays the video only if a file exists at this
    /// path; while it is still null, File.Exists returns false and the picture is shown instead.
    /// </summary>
    private string tutorialVideoFilePath;
    /// <summary>
    /// Record whether the tutorial and the policy text panel are currently open; the three panel
    /// methods read and flip them.
    /// </summary>
    bool tutorialShow = false;
    bool poliacyShow = false;

    // Start is called before the first frame update
    public void Start()
    {
        // The canvas stays hidden until GetData accepts a code, so no product lists are visible
        // before verification.
        canvas.SetActive(false);
        // The notice load runs alongside matching; neither coroutine waits for the other.
        StartCoroutine(LoadNotice());
        //如果本地没有匹配码，需要自行输入，如果有，直接显示
        if (PlayerPrefs.GetInt("matchcode", 0) != 0)
        {
            // 0 is the GetInt default and means no code is saved; a saved code such as 123456789
            // is resubmitted as the string "123456789", skipping the length check.
            Debug.Log(PlayerPrefs.GetInt("matchcode", 0).ToString());
            matchcode(PlayerPrefs.GetInt("matchcode", 0).ToString());
        }
        else
        {
            // With no saved code, nothing else happens until the UI calls matchcode.
            warningText.SetActive(true);
            warningText.GetComponent<Text>().text = "请输入绘视助手匹配码！";
        }
    }

    /// <summary>
    /// pref must be a non-null string: pass an empty string to use the typed text, or a saved code
    /// to bypass the 9-character check.
    /// </summary>
    public void matchcode(string pref = null)
    {

        // Example: typed "12345678" (8 chars) with pref "" shows the red warning, while pref
        // "987654321" passes whatever is typed.
        if (matchcodeText.text.Length != 9&&pref.Length == 0)
        {
            warningText.SetActive(true);
            warningText.GetComponent<Text>().color = Color.red;
            warningText.GetComponent<Text>().text = "匹配码不正确，请重新输入...";
        }
        else
        {
            warningText.SetActive(true);
            warningText.GetComponent<Text>().text = "匹配中...";
            StartCoroutine(GetData(pref));
        }

    }
    /// <summary>
    /// Posts one form field, "matchcode". A network or HTTP error replaces the warning text with
    /// the error message and leaves the canvas hidden.
    /// </summary>
    IEnumerator GetData(string pref)
    {
        Dictionary<string, string> data = new Dictionary<string, string>();
        // An empty pref means the code comes from the input field; otherwise the passed code is
        // sent.
        data.Add("matchcode", pref.Length==0?matchcodeText.text:pref);

        UnityWebRequest request = UnityWebRequest.Post(url, data);

        yield return request.SendWebRequest(); //发送请求  
        if (request.isNetworkError || request.isHttpError)
        {
            warningText.GetComponent<Text>().text = request.error;
        }
        else
        {
            //在Post与返回第一个数组'{'之间会出现乱码   \u5317\u4EAC
            string str = request.downloadHandler.text;
            Regex reg = new Regex(@"(?i)\\[uU]([0-9a-f]{4})");
            string unescaped = reg.Replace(str, match => ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString());
            print(unescaped);
            var s = SimpleJSON.JSON.Parse(unescaped);
            // Only code 200 counts as success; any other code leaves the lists untouched and shows
            // the invalid-code message.
            if (s["code"] == 200)
            {
                mp4 = GameObject.FindGameObjectWithTag("mp4");
                Destroy(mp4);
              
                // Saves the server-returned code as an int; later restarts resubmit it, and every
                // card click reads it from PlayerPrefs.
                PlayerPrefs.SetInt("matchcode", s["data"]["newmatchcode"]);
                Debug.Log("____________________________");
                Debug.Log(PlayerPrefs.GetInt("matchcode", 0).ToString());


                // Both the GameObject and its Canvas component are switched on, so the canvas
                // shows even if the component was disabled.
                canvas.SetActive(true);
                canvas.GetComponent<Canvas>().enabled = true;
                logoButton.SetActive(true);
                rematch.SetActive(true);
                rematchText.GetComponent<Text>().text = "重新匹配";
                matchcodeInput.SetActive(false);
                warningText.SetActive(false);
                // Each page gets the canvas's sizeDelta so the three pages match the canvas size.
                favoritePage.GetComponent<RectTransform>().sizeDelta = canvas.GetComponent<RectTransform>().sizeDelta;
                purchasedPage.GetComponent<RectTransform>().sizeDelta = canvas.GetComponent<RectTransform>().sizeDelta;
                myproductPage.GetComponent<RectTransform>().sizeDelta = canvas.GetComponent<RectTransform>().sizeDelta;
                // Clearing first keeps a repeated match from stacking a second set of cards on the
                // old ones.
                destroyChildren(favoriteContent);
                destroyChildren(purchaseContent);
                destroyChildren(myproductContent);
                // Only favorites pass isTry = true to LoadImage; purchased and owned pass false.
                // That flag is forwarded to the card's click handler.
                for (int i = 0; i < s["data"]["favorites"].Count; i++)
                {

                    // The card is created under this object, then moved into the content
                    // container.
                    var goPart = Instantiate(image, Vector3.zero, Quaternion.identity, this.gameObject.transform);
                    goPart.transform.SetParent(favoriteContent.transform);
                    var oneData = s["data"]["favorites"][i];
                    StartCoroutine(LoadImage(oneData["coverimg"], oneData["seriesname"], oneData["bookvol"], oneData["productno"], oneData["productid"], true, goPart));

                }
                for (int i = 0; i < s["data"]["purchased"].Count; i++)
                {

                    var goPart = Instantiate(image, Vector3.zero, Quaternion.identity, this.gameObject.transform);
                    goPart.transform.SetParent(purchaseContent.transform);
                    var oneData = s["data"]["purchased"][i];
                    StartCoroutine(LoadImage(oneData["coverimg"], oneData["seriesname"], oneData["bookvol"], oneData["productno"], oneData["productid"], false, goPart));
                }
                for (int i = 0; i < s["data"]["owned"].Count; i++)
                {

                    var goPart = Instantiate(image, Vector3.zero, Quaternion.identity, this.gameObject.transform);
                    goPart.transform.SetParent(myproductContent.transform);
                    var oneData = s["data"]["owned"][i];
                    print(oneData["seriesname"]);

                    StartCoroutine(LoadImage(oneData["coverimg"], oneData["seriesname"], oneData["bookvol"], oneData["productno"], oneData["productid"], false, goPart));
                }
            }
            else
            {
                warningText.GetComponent<Text>().text = "保存的匹配码不正确，请重新输入...";
            }
        }
    }

    /// <summary>
    /// Fills one card: cover from the cache file or a download, then the title, volume and number
    /// texts, then a click listener.
    /// </summary>
    public IEnumerator LoadImage(string url, string seriesname, int bookvol, int productno, int productid, bool isTry, GameObject img)
    {
        // The cache name comes only from productno, so items with the same productno share one
        // cover file; the texture is saved as PNG bytes, and LoadImage reads the format from the
        // content.
        string picPath = Application.temporaryCachePath + "/" + productno.ToString() + ".jpg";
        // A 2x2 placeholder; if the download fails, the card still gets this texture, its texts
        // and its listener.
        Texture2D texture = new Texture2D(2, 2);
        if (!File.Exists(picPath))
        {
            // A null cover URL falls back to tempurl.
            UnityWebRequest request = UnityWebRequestTexture.GetTexture(url?? tempurl);
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
            }
            else
            {
                Texture2D tex = DownloadHandlerTexture.GetContent(request);
                texture = tex;
                //转换为byte[] , TextureAsset
                byte[] bytes = tex.EncodeToPNG();
                FileStream nPic = new FileStream(picPath, FileMode.Create);
                nPic.Write(bytes, 0, bytes.Length);
                nPic.Close();
                Debug.Log("这次下载到" + picPath);
            }
        }
        else
        {
            //加载进内存
            FileStream fs = new FileStream(picPath, FileMode.Open);
            byte[] bytes = new byte[fs.Length];
            fs.Read(bytes, 0, bytes.Length);
            fs.Close();
            texture.LoadImage(bytes);

            Debug.Log("--------------------");
        }
        
        // The sprite covers the whole texture, with its pivot at the bottom-left and 1 pixel per
        // unit.
        img.GetComponent<Image>().sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero,1f);
        img.GetComponent<Image>().preserveAspect = true;
        img.transform.Find("seriesnameText").GetComponent<Text>().text = seriesname;
        img.transform.Find("bookvolText").GetComponent<Text>().text = "第" + bookvol.ToString() + "册";
        img.transform.Find("productnoText").GetComponent<Text>().text = "NO." + productno.ToString();
        // The code is read when the card is clicked, not when it is built, so a later match's new
        // code is the one passed. The card prefab must carry a LorbevanAR component.
        img.GetComponent<Button>().onClick.AddListener(() =>
        {
            img.GetComponent<LorbevanAR>().ProductCreatingDetail(PlayerPrefs.GetInt("matchcode", 0), productid, isTry, img);
        });


    }


    /// <summary>
    /// Runs two requests in sequence; a failed QR download is only logged, and the notice request
    /// still runs.
    /// </summary>
    public IEnumerator LoadNotice()
    {

        UnityWebRequest request = UnityWebRequestTexture.GetTexture(qrcodeurl);
        yield return request.SendWebRequest();
        if (request.isNetworkError || request.isHttpError)
        {
            Debug.Log(request.error);
        }
        else
        {
            Texture2D tex = DownloadHandlerTexture.GetContent(request);

            qrcode.GetComponent<Image>().sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero, 1f);
            qrcode.GetComponent<Image>().preserveAspect = true;
            // The QR image is enabled only once its sprite is set.
            qrcode.GetComponent<Image>().enabled = true;
        }


        Dictionary<string, string> data1 = new Dictionary<string, string>();
        data1.Add("unitynotice", "unitynotice");
        UnityWebRequest request1 = UnityWebRequest.Post(noticeurl, data1);

        yield return request1.SendWebRequest();
        if (request1.isNetworkError || request1.isHttpError)
        {
            unityNotice.GetComponent<Text>().text = request1.error;
        }
        else
        {
            //在Post与返回第一个数组'{'之间会出现乱码   \u5317\u4EAC
            string str = request1.downloadHandler.text;
            Regex reg = new Regex(@"(?i)\\[uU]([0-9a-f]{4})");
            string unescaped = reg.Replace(str, match => ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString());
            SimpleJSON.JSONNode s = SimpleJSON.JSON.Parse(unescaped);
            print(s["message"]);

            // On success this stores the texts and starts both tutorial loaders; any other code
            // puts an error message in the notice text and starts no tutorial download.
            if (s["code"] == 200)
            {
                unityNotice.GetComponent<Text>().text = s["data"]["notice"];
                string part1 = s["data"]["authpromise"];
                string part2 = s["data"]["authpromise"];
                policyState.GetComponent<Text>().text = part1 + part2;
                privacy = s["data"]["privacy"];
                agreement = s["data"]["agreement"];
                tutorial_text = s["data"]["tutorialtext"];
                Debug.Log(s["data"]["tutorialpic"]);
                // Both loaders run at the same time and expect string URLs from the response.
                StartCoroutine(LoadTutorialPic(s["data"]["tutorialpic"]));
                StartCoroutine(LoadTutorialVideo(s["data"]["tutorialvideo"]));

            }
            else
            {
                unityNotice.GetComponent<Text>().text = "出错了！";
            }
        }
    }

    /// <summary>
    /// The cache name is the URL's last path segment, e.g. ".../media/intro.png" caches as
    /// "intro.png". A failed download exits early and leaves the current sprite.
    /// </summary>
    public IEnumerator LoadTutorialPic(string picurl)
    {
        //提取出是啥图片
        string[] arr = picurl.Split('/');
        string imgFilePath = Application.temporaryCachePath + "/" + arr.Last();
        Debug.Log(imgFilePath);

        Texture2D texture = new Texture2D(2, 2);
        if (!File.Exists(imgFilePath))
        {
            Debug.Log("+++++++++++++++");
            UnityWebRequest request = UnityWebRequestTexture.GetTexture(picurl);
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
                yield break;
            }
            Texture2D tex = DownloadHandlerTexture.GetContent(request);
            texture = tex;
            //转换为byte[] , TextureAsset
            byte[] bytes = tex.EncodeToPNG();

            // A failed cache write is only logged; the downloaded texture is still shown.
            try
            {
                FileStream nPic = new FileStream(imgFilePath, FileMode.Create);
                nPic.Write(bytes, 0, bytes.Length);
                nPic.Close();
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString());
            }

            Debug.Log("在LoadTutorialPic下载块儿中");
        }
        else
        {
            //加载进内存
            FileStream fs = new FileStream(imgFilePath, FileMode.Open);
            byte[] bytes = new byte[fs.Length];
            fs.Read(bytes, 0, bytes.Length);
            fs.Close();
            texture.LoadImage(bytes);
            Debug.Log("--------------------");
        }

        tutorial_pic.GetComponent<Image>().sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero, 1f);
        tutorial_pic.GetComponent<Image>().preserveAspect = true;

    }

    /// <summary>
    /// The whole body is downloaded into memory and then written to the cache. On failure it exits
    /// after tutorialVideoFilePath is set but before the player gets a URL, and since no file
    /// exists there, tutorialContent shows the picture.
    /// </summary>
    private IEnumerator LoadTutorialVideo(string urlVideo)
    {
        //提取出是啥视频
        string[] arr1 = urlVideo.Split('/');
        tutorialVideoFilePath = Application.temporaryCachePath + "/" + arr1.Last();
        Debug.Log("在LoadTutorialVideo里面   "+ tutorialVideoFilePath);

        if (!File.Exists(tutorialVideoFilePath))
        {

            UnityWebRequest request = UnityWebRequest.Get(urlVideo);
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
                yield break;
            }
            byte[] videoFile = request.downloadHandler.data;
            FileStream nFile = new FileStream(tutorialVideoFilePath, FileMode.Create);
            nFile.Write(videoFile, 0, videoFile.Length);
            nFile.Close();
            Debug.Log("LoadTutorialVideo下载块儿里面");
        }

        // The player points at the local file even when it was already cached; it does not start
        // on its own and loops once started.
        tutorialvideo.GetComponent<VideoPlayer>().url = tutorialVideoFilePath;
        tutorialvideo.GetComponent<VideoPlayer>().playOnAwake = false;
        tutorialvideo.GetComponent<VideoPlayer>().isLooping = true;
    }

    //查看隐私政策
    public void privacyContent()
    {
        // First press opens the panel with the privacy text and hides the tutorial. Pressing again
        // closes the panel if privacy is showing, or swaps in the privacy text if the agreement is
        // showing. The check compares text content, so if both texts are equal, for example both
        // empty before LoadNotice, a second press of either button closes the panel.
        if (poliacyShow == false)
        {
            
            poliacyText.text = privacy;
            poliacyView.SetActive(true);
            poliacyShow = true;

            //停掉视频
            tutorial_pic.SetActive(false);
            tutorialvideo.SetActive(false);
            tutorialShow = false;
        
        }
        else
        {
            if (poliacyText.text == privacy)
            {
                poliacyView.SetActive(false);
                poliacyShow = false;
                // Closing re-enables the QR image, which tutorialContent turns off while the video
                // plays.
                qrcode.GetComponent<Image>().enabled = true;
            }
            else
            {
                poliacyText.text = privacy;

            }
        }



       
    }
    //查看服务协议
    public void agreementContent()
    {
        // Same toggle as privacyContent, with the agreement text.
        if(poliacyShow == false)
        {
            poliacyText.text = agreement;
            poliacyView.SetActive(true);
            poliacyShow = true;

            //停掉视频
            tutorial_pic.SetActive(false);
            tutorialvideo.SetActive(false);
            tutorialShow = false;
        }
        else
        {
            if (poliacyText.text == agreement)
            {
                poliacyView.SetActive(false);
                poliacyShow = false;
                qrcode.GetComponent<Image>().enabled = true;
            }
            else
            {
                poliacyText.text = agreement;

            }
        }

      
    }
    //观看教程视频
    public void tutorialContent()
       {
           // Opening closes the text panel, then shows the video if its cached file exists,
           // otherwise the picture. Closing hides both, pauses the video and restores the QR
           // image.
           if (tutorialShow==false)
           {

                //先关掉显示隐私政策或者服务协议
                poliacyView.SetActive(false);
                poliacyShow = false;

                if (!File.Exists(tutorialVideoFilePath))
                {
                   tutorial_pic.SetActive(true);
                }
                else
                {
                  
                   tutorialvideo.SetActive(true);
               
                   tutorialvideo.GetComponent<VideoPlayer>().Play();
                   qrcode.GetComponent<Image>().enabled = false;
                  
                }
                    
           } else { 
                tutorial_pic.SetActive(false);
                tutorialvideo.SetActive(false);
                qrcode.GetComponent<Image>().enabled = true;
                tutorialvideo.GetComponent<VideoPlayer>().Pause();
                  
              }
           // The flag flips after either branch, so each call switches between open and closed.
           tutorialShow = !(tutorialShow);
       }

    //按钮控制视频的播放和暂停
    public void playPause()
    {
        // Toggles by the player's current isPlaying state.
        VideoPlayer mVideoPlayer = tutorialvideo.GetComponent<VideoPlayer>();
        if (mVideoPlayer.isPlaying == true)
        {
            mVideoPlayer.Pause();
        }
        else
        {
           
            mVideoPlayer.Play();
            
        }
    }
        

    //销毁所有孩子
    public void destroyChildren(GameObject t)
    {
        // Destroy takes effect at the end of the frame, so childCount and the GetChild indices
        // stay stable during the loop and every child is visited; the name can still be logged
        // after the call.
        for (int j = 0; j < t.transform.childCount; j++)
        {
            Destroy(t.transform.GetChild(j).gameObject);
            Debug.Log("Destroy:" + t.transform.GetChild(j).gameObject.name);
        }
    }
}
