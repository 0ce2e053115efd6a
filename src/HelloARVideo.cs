/*
 * Checks in Awake whether the scene's EasyARBehaviour key still contains the placeholder banner
 * text and, if so, logs an error asking for a key.
 */
using UnityEngine;
using UnityEngine.UI;
using Sample;

public class HelloARVideo : MonoBehaviour
{
    const string title = "Please enter KEY first!";
    const string boxtitle = "===PLEASE ENTER YOUR KEY HERE===";
    const string keyMessage = "<EASYAR_LICENSE_KEY>";

    void Awake()
    {
        // 判断Key是否已经输入，如果未输入就提醒用户
        if (FindObjectOfType<EasyAR.EasyARBehaviour>().Key.Contains(boxtitle))
        {
            Debug.LogError(title + " " + keyMessage);
        }
    }
}
