/*
 * Loads one product's image-and-video pairs from a web service and turns each pair into an EasyAR
 * image target that plays its video. ProductCreatingDetail resets shared scene state and starts a
 * coroutine chain: GetToken fetches a token for the match code, GetProduct uses it to fetch the
 * item list, and each item then passes through LoadImg, LoadVideo and CreateTarget in turn. A
 * static reference to the active loader lets a new request cancel the previous one. All targets
 * hang under one tagged parent, so the next request can destroy them together.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Sample;
using UnityEngine.Networking;
using System.IO;
using SimpleJSON;
using System.Text.RegularExpressions;
using System;

public class LorbevanAR : MonoBehaviour {

    /// <summary>
    /// UI element of the chosen product; its sprite and three text children are copied into the
    /// avatar panel once the detail arrives.
    /// </summary>
    GameObject productObj;
    /// <summary>
    /// Parent of every target built for the current product; it is tagged mp4 so the next load can
    /// find and destroy it.
    /// </summary>
    GameObject targetParent;
    GameObject mp4;
    ImageTarget_DynamicLoad_AutoPlay target;
    static LorbevanAR loading;              //正在加载作品的那一个

    string tokenurl = "http://www.bookapi.example/api/june/v1/matchcodetoken";
    string producturl = "http://www.bookapi.example/api/june/v1/productcreatingdetail";

    public void ProductCreatingDetail(int matchcode, int productid, bool isFavorite, GameObject product)
    {
        // Stops the previous loader's coroutines so an earlier product stops adding targets; this
        // instance then takes the static slot.
        if (loading != null) loading.StopAllCoroutines();
        loading = this;
        productObj = product;
        GameObject.Find("logoButton").GetComponent<Toggle>().isOn = false;
        // Destroys the previous product's target parent, found by its tag, and creates a fresh one
        // with the same tag for CreateTarget to fill.
        mp4 = GameObject.FindGameObjectWithTag("mp4");
        Destroy(mp4);
        targetParent = new GameObject();
        targetParent.tag = "mp4";
        StartCoroutine(GetToken(matchcode, productid, isFavorite));
    }

    IEnumerator GetToken(int matchcode, int productid, bool isFavorite)
    {
        Dictionary<string, string> data1 = new Dictionary<string, string>();
        data1.Add("matchcode", matchcode.ToString());
        UnityWebRequest request = UnityWebRequest.Post(tokenurl, data1);
        yield return request.SendWebRequest();

        if (request.isNetworkError || request.isHttpError)
        {
            Debug.Log(request.error);
        }
        else
        {
            string jsonStr = request.downloadHandler.text;
            var jsonContent = JSON.Parse(jsonStr);

            // Waits for the whole product load to finish, passing the token read from data.token
            // in the response.
            yield return StartCoroutine(GetProduct(productid, jsonContent["data"]["token"], isFavorite));
        }
    }

    IEnumerator GetProduct(int productid, string token, bool isFavorite)
    {
        Dictionary<string, string > data2 = new Dictionary<string, string>();
        data2.Add("productid", productid.ToString());
        data2.Add("token", token);
        UnityWebRequest request = UnityWebRequest.Post(producturl, data2);

        yield return request.SendWebRequest();

        if (request.isNetworkError || request.isHttpError)
        {
            Debug.Log(request.error);
        }
        else
        {
            string jsonStr = request.downloadHandler.text;
            Regex reg = new Regex(@"(?i)\\[uU]([0-9a-f]{4})");
            string unescaped = reg.Replace(jsonStr, delegate(Match m) { return ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString(); });
            var jsonContent = JSON.Parse(unescaped);
            Debug.Log(jsonContent["data"]["seriesname"]);

            // Copies the chosen product's picture and its seriesname, bookvol and productno texts
            // into the avatar panel, then shows that canvas.
            GameObject productAvator = GameObject.Find("productAvator");
            productAvator.GetComponent<Image>().sprite = productObj.GetComponent<Image>().sprite;
            productAvator.GetComponent<Image>().preserveAspect = true;
            productAvator.transform.Find("seriesnameText").GetComponent<Text>().text = productObj.transform.Find("seriesnameText").GetComponent<Text>().text;
            productAvator.transform.Find("bookvolText").GetComponent<Text>().text = productObj.transform.Find("bookvolText").GetComponent<Text>().text;
            productAvator.transform.Find("productnoText").GetComponent<Text>().text = productObj.transform.Find("productnoText").GetComponent<Text>().text;
            GameObject.Find("CanvasAvator").GetComponent<Canvas>().enabled = true;
            if (jsonContent["data"]["items"].Count == 0)
            {
                productAvator.transform.Find("targetInformation").GetComponent<Text>().text = ("本作品还没有上传绘本视频");
            }

            // Keeps only items that have both an image and a video, in their original order.
            List<JSONNode> itemTemp = new List<JSONNode>();
            for(int i = 0; i < jsonContent["data"]["items"].Count; i++)
            {
                if (jsonContent["data"]["items"][i]["image"] == string.Empty || jsonContent["data"]["items"][i]["video"] == null)
                    continue;
                itemTemp.Add(jsonContent["data"]["items"][i]);
            }
            // Favorite mode keeps the first 30% of items, rounded up and capped at 10: 7 items
            // keep 3, and 40 items keep 10.
            if (isFavorite)
            {
                int count = itemTemp.Count;
                double tryCount = Math.Ceiling(0.3f * count) > 10 ? 10 : Math.Ceiling(0.3f * count);
                itemTemp.RemoveRange((int)tryCount, count - (int)tryCount);
            }
            int videoAmount = 0;
            foreach (var item in itemTemp)
            {
                if (item["image"] == string.Empty || item["video"] == null)
                    continue;
                string urlImg = jsonContent["data"]["imageurlsuffix"] + item["image"].Value;
                string urlVideo = jsonContent["data"]["videourlsuffix"] + item["video"].Value;
                // Images are cached by imageid and videos by their file name, so LoadImg and
                // LoadVideo skip downloads for files already present.
                string imgFilePath = Application.temporaryCachePath + "/" + item["imageid"].ToString() + ".jpg";
                string videoFilePath = Application.temporaryCachePath + "/" + item["video"];
                double videoRatio = 1;

                // Width over height, defaulting to 1 when either is missing; 1920 by 1080 gives
                // about 1.78.
                if (item["videowidth"]!= string.Empty && item["videoheight"] != string.Empty)
                {
                    videoRatio = double.Parse(item["videowidth"]) / double.Parse(item["videoheight"]);
                }
                Debug.Log("在loadimg之前:  " + urlImg);
                Debug.Log("在loadimg之前:  " + urlVideo);
                // Items load one after another, and each call finishes its image, video and target
                // before the next item starts.
                yield return StartCoroutine(LoadImg(urlImg, imgFilePath, urlVideo, videoFilePath, item["imageid"], videoRatio));
                // Counts children of the target parent rather than loop turns, so items whose
                // download or write failed are not counted.
                videoAmount = targetParent.transform.childCount;
                productAvator.transform.Find("targetInformation").GetComponent<Text>().text = ((isFavorite ? "试看作品" : "加载了本作品") + videoAmount + "个视频");
            }
        }
    }

    IEnumerator LoadImg(string urlImg, string imgFilePath, string urlVideo, string videoFilePath, int idnum, double videoRatio)
    {
        Debug.Log("在loadimg里面"+urlImg);
        Debug.Log("图片路径： " + imgFilePath);
        // Downloads only when the cached image is absent; an existing file goes straight to
        // LoadVideo.
        if (!File.Exists(imgFilePath))
        {
            UnityWebRequest request = UnityWebRequestTexture.GetTexture(urlImg);
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
                yield break;
            }
            Texture2D tex = DownloadHandlerTexture.GetContent(request);
            // The texture is written as PNG bytes; a write failure shows the exception in the
            // targetInformation text and abandons the item.
            byte[] bytes = tex.EncodeToPNG();
            try
            {
                FileStream nFile = new FileStream(imgFilePath, FileMode.Create);
                nFile.Write(bytes, 0, bytes.Length);
                nFile.Close();
            }
            catch (Exception e)
            {
                GameObject.Find("targetInformation").GetComponent<Text>().text = e.ToString();
                Debug.Log(e.ToString());
                yield break;
            }
            Debug.Log("在loadimg下载块儿中");
        }
        yield return StartCoroutine(LoadVideo(imgFilePath, urlVideo, videoFilePath, idnum, videoRatio));
    }

    IEnumerator LoadVideo(string imgFilePath, string urlVideo, string videoFilePath, int idnum, double videoRatio)
    {
        Debug.Log("在loadvideo里面");
        // Same cache rule as the image: the video bytes are fetched and written only when the file
        // is missing, and a request error ends the item before any target exists.
        if (!File.Exists(videoFilePath))
        {
            UnityWebRequest request = UnityWebRequest.Get(urlVideo);
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError)
            {
                Debug.Log(request.error);
                yield break;
            }
            byte[] videoFile = request.downloadHandler.data;
            FileStream nFile = new FileStream(videoFilePath, FileMode.Create);
            nFile.Write(videoFile, 0, videoFile.Length);
            nFile.Close();
            Debug.Log("在loadvideo下载块儿里面");
        }
        CreateTarget(videoFilePath, imgFilePath, idnum, videoRatio);
    }

    private void CreateTarget(string videoFilePath, string imgFilePath, int idnum, double videoRatio)
    {
        Debug.Log("在createTarget里面");
        // Naming the object after the video path and parenting it under targetParent lets the next
        // load destroy it and lets the child count include it.
        GameObject go = new GameObject(videoFilePath);
        go.transform.SetParent(targetParent.transform);
        target = go.AddComponent<ImageTarget_DynamicLoad_AutoPlay>();
        target.video = videoFilePath;
        // Landscape videos get a plane 1.2 wide and 1.2 divided by the ratio deep; others get a
        // plane 0.8 deep and 0.8 times the ratio wide. A ratio of 1.78 gives about 1.2 by 0.67,
        // and 0.5625 gives 0.45 by 0.8.
        target.videoSize = videoRatio > 1 ? new Vector3(1.2f, 0.01f, 1.2f / (float)videoRatio) : new Vector3(0.8f * (float)videoRatio, 0.01f, 0.8f);
        target.ActiveTargetOnStart = false;
        // Binds to the first image tracker, so at least one must exist, then registers the cached
        // image by absolute path with the image id as its name.
        target.Bind(EasyAR.ARBuilder.Instance.ImageTrackerBehaviours[0]);
        target.SetupWithImage(imgFilePath, EasyAR.StorageType.Absolute, idnum.ToString(), new Vector2(8.56f, 5.4f));
        Debug.Log("在createTarget结束");
    }




}
