using UnityEngine;

namespace WELVOTO.HachimiMusic.REPO
{
    /// <summary>
    /// A single audio file discovered in the user's folder, with its metadata and loaded clip.
    /// </summary>
    public sealed class TrackEntry
    {
        public string FilePath;
        public string FileName;
        public string Title;
        public AudioClip Clip;
    }
}
