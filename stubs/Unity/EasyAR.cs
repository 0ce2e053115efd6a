// Stand-in for the EasyAR SDK and its sample image target (not the SDK): no camera, so no target is
// ever found and nothing plays; the trackers and their targets are only kept.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EasyAR
{
    public enum StorageType { App, Assets, Absolute }

    public class EasyARBehaviour : MonoBehaviour
    {
        public string Key = "===PLEASE ENTER YOUR KEY HERE===";
    }

    public class ARBuilder
    {
        public static ARBuilder Instance { get; } = new ARBuilder();
        public List<ImageTrackerBehaviour> ImageTrackerBehaviours = new List<ImageTrackerBehaviour>();
    }

    public class ImageTrackerBehaviour : MonoBehaviour
    {
        public List<Sample.ImageTarget_DynamicLoad_AutoPlay> Targets = new List<Sample.ImageTarget_DynamicLoad_AutoPlay>();
        void Awake() => ARBuilder.Instance.ImageTrackerBehaviours.Add(this);
        void OnDestroy() => ARBuilder.Instance.ImageTrackerBehaviours.Remove(this);
    }
}

namespace Sample
{
    public class ImageTarget_DynamicLoad_AutoPlay : MonoBehaviour
    {
        public string video;
        public Vector3 videoSize;
        public bool ActiveTargetOnStart = true;
        public EasyAR.ImageTrackerBehaviour Tracker;
        public string Path, Name;
        public Texture2D Image;
        public Vector2 Size;

        public bool Bind(EasyAR.ImageTrackerBehaviour tracker)
        {
            Tracker = tracker;
            tracker.Targets.Add(this);
            return true;
        }

        /// <summary>
        /// This stub ignores the storage type and reads the path as given, whereas EasyAR resolves
        /// the path according to the StorageType.
        /// </summary>
        public bool SetupWithImage(string path, EasyAR.StorageType type, string name, Vector2 size)
        {
            (Path, Name, Size, Image) = (path, name, size, new Texture2D(2, 2));
            return Image.LoadImage(File.ReadAllBytes(path));
        }

        void OnDestroy() => Tracker?.Targets.Remove(this);
    }
}
