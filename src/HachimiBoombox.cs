/*
 * Each boombox registers in a shared static list, resolves its variant from the object name, and
 * builds its own detached audio host. Every frame Update does four things in order: it catches
 * toggle flips, moves the host, advances playback, then drives speakers, shell and lights from
 * bass energy. Track and volume changes go through the Request methods. In multiplayer these
 * broadcast an RPC to everyone; otherwise they apply directly, and both paths end in ApplyTrack or
 * ApplyVolume. A clip that is not loaded yet is streamed and later started by the waiting flag in
 * the playback step. Only the master client advances tracks when one ends and sends state to
 * players who join late.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Networking;

namespace WELVOTO.HachimiMusic.REPO
{
    public class HachimiBoombox : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// With no resolved variant, these fall back to a fixed default category and name and a
        /// warm yellow accent.
        /// </summary>
        public string CategoryKey => variantInfo == null ? "基米之声" : variantInfo.CategoryKey;
        public string DisplayName => variantInfo == null ? "基米之声" : variantInfo.DisplayName;
        public Color AccentColor => variantInfo == null ? new Color(1f, 0.8f, 0.25f) : variantInfo.AccentColor;
        /// <summary>
        /// Awake adds to this shared list and OnDestroy removes from it, so it holds only boomboxes
        /// that have not been destroyed.
        /// </summary>
        public static readonly List<HachimiBoombox> ActiveBoomboxes = new List<HachimiBoombox>();

        // —— 原版引用 ——
        public Transform speaker1;
        public Transform speaker2;
        public Light light1;
        public Light light2;

        // 原版 PhysGrab / Equippable / Toggle 组件
        private PhysGrabObject physGrabObject;
        private ItemEquippable itemEquippable;
        private ItemToggle itemToggle;

        // 音源宿主
        private GameObject audioHost;
        private AudioSource audioSource;
        private BoomboxVariantInfo variantInfo;

        // 材质实例（unity 需要在 Awake 里 .material 获得实例副本避免共享替代）
        private Material speaker1Mat;
        private Material speaker2Mat;
        private readonly List<Material> shellMaterials = new List<Material>();
        /// <summary>
        /// Captured in Awake so that the pulse scales relative to the resting size and the fade
        /// returns to it.
        /// </summary>
        private Vector3 speaker1BaseScale = Vector3.one;
        private Vector3 speaker2BaseScale = Vector3.one;
        /// <summary>
        /// A volume multiplier kept within 0–2 everywhere it is set; the HUD shows it as a
        /// percentage, so 0.85 appears as 85.
        /// </summary>
        private float boomboxVolume = 0.85f;
        /// <summary>
        /// Unity's GetSpectrumData needs a power-of-two length; with 512 bins each bin covers
        /// outputSampleRate / 1024 Hz.
        /// </summary>
        private readonly float[] spectrum = new float[512];

        // 播放状态
        private bool isPlaying;
        /// <summary>
        /// Always passed through WrapIndex in ApplyTrack, so it stays inside the current category's
        /// track count.
        /// </summary>
        private int currentTrackIndex;
        /// <summary>
        /// Compared with the live toggle state each frame, so a change is handled once per flip.
        /// </summary>
        private bool prevToggleState;
        /// <summary>
        /// Unscaled time at which PlayClip last started a clip; it gives the end-of-track check its
        /// 0.5 s grace.
        /// </summary>
        private float trackStartTime;
        /// <summary>
        /// Set while a streamed clip is loading; the playback step polls it every frame and starts
        /// the clip once it is ready.
        /// </summary>
        private bool waitingForClipLoad;
        /// <summary>
        /// The playback time a sync asked for, kept for a clip that is still loading or a toggle
        /// that switches on after the sync arrived; switching off clears it.
        /// </summary>
        private float pendingSeekTime;

        // 音频脉冲（低频能量）
        private float bassAverage;
        private float beat;

        void Awake()
        {
            ActiveBoomboxes.Add(this);
            variantInfo = BoomboxPrefabBuilder.ResolveVariant(gameObject.name);
            boomboxVolume = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f);

            physGrabObject = GetComponent<PhysGrabObject>();
            itemEquippable = GetComponent<ItemEquippable>();
            // 沿用原版 ItemToggle
            itemToggle = GetComponent<ItemToggle>();
            if (itemToggle != null)
            {
                itemToggle.autoTurnOffWhenEquipped = false;
                // Seeded with the current state so the first Update does not treat the initial
                // state as a flip.
                prevToggleState = itemToggle.toggleState;
            }

            // 喇叭材质
            if (speaker1 != null)
            {
                speaker1BaseScale = speaker1.localScale;
                var r = speaker1.GetComponent<Renderer>();
                // Accessing .material gives this renderer its own material copy, so emission
                // changes stay local; OnDestroy destroys these copies.
                if (r != null) speaker1Mat = r.material;  // .material 自动实例化
            }
            if (speaker2 != null)
            {
                speaker2BaseScale = speaker2.localScale;
                var r = speaker2.GetComponent<Renderer>();
                if (r != null) speaker2Mat = r.material;
            }

            // 外壳材质实例化(两个 cube)
            var visual = transform.Find("BoomboxVisual");
            if (visual != null)
            {
                // Passing true includes inactive children; only renderers named cube or cube_1 are
                // pulsed.
                var mrs = visual.GetComponentsInChildren<MeshRenderer>(true);
                foreach (var mr in mrs)
                    if (mr.name == "cube" || mr.name == "cube_1")
                        shellMaterials.Add(mr.material);
            }

            // 灯光初始禁用
            if (light1 != null) light1.enabled = false;
            if (light2 != null) light2.enabled = false;

            // The host is a separate root object, so it never inherits the item's transform;
            // UpdateAudioHostPosition places it every frame.
            CreateAudioHost();
        }

        void CreateAudioHost()
        {
            // The instance ID keeps the hosts of several boomboxes apart by name.
            audioHost = new GameObject($"HachimiAudioHost_{GetInstanceID()}");
            audioSource = audioHost.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = false;
            // Fully 3D with linear rolloff: full volume within 2.5 units, silent at 24. Doppler is
            // off, so moving the host does not bend the pitch.
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.minDistance = 2.5f;
            audioSource.maxDistance = 24f;
            audioSource.dopplerLevel = 0f;

            // 如果 REPO 的 AudioManager 可用，把音频路由到主音效混音组。
            if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
                audioSource.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }

        /// <summary>
        /// The audio host is not a child of this object, so it has to be destroyed here together
        /// with the material copies.
        /// </summary>
        void OnDestroy()
        {
            ActiveBoomboxes.Remove(this);
            foreach (var m in shellMaterials) if (m != null) Destroy(m);
            if (speaker1Mat != null) Destroy(speaker1Mat);
            if (speaker2Mat != null) Destroy(speaker2Mat);
            if (audioHost != null) Destroy(audioHost);
        }

        // ----------------------------------------------------------------
        void Update()
        {
            // Edge detection: OnToggleChanged runs only on the frame the state differs from the
            // last one seen.
            if (itemToggle != null && itemToggle.toggleState != prevToggleState)
            {
                prevToggleState = itemToggle.toggleState;
                OnToggleChanged(itemToggle.toggleState);
            }

            // Playback runs before visuals, so the visuals read the audio state already updated
            // this frame.
            UpdateAudioHostPosition();
            UpdateAudioPlayback();
            UpdatePlaybackVisuals();
        }

        void UpdateAudioHostPosition()
        {
            if (audioHost == null) return;
            // 装备状态下,声音跟随玩家(头顶略下);否则跟随 boombox 本体
            if (itemEquippable != null && itemEquippable.IsEquipped())
            {
                // When the item is equipped, sound follows the owner's avatar 1.1 units up;
                // otherwise, or with no avatar, it uses the grab centre point or the transform.
                var avatar = itemEquippable.GetOwnerPlayerAvatar();
                if (avatar != null)
                {
                    audioHost.transform.position = avatar.transform.position + Vector3.up * 1.1f;
                    return;
                }
            }
            audioHost.transform.position = physGrabObject != null ? physGrabObject.centerPoint : transform.position;
        }

        void UpdateAudioPlayback()
        {
            if (audioSource == null) return;
            // The volume is reapplied every frame, so boomboxVolume is what actually sets the
            // output level.
            audioSource.volume = Mathf.Clamp(boomboxVolume, 0f, 2f);

            if (!isPlaying)
            {
                if (audioSource.isPlaying) audioSource.Stop();
                return;
            }

            if (TrackLibrary.GetTrackCount(CategoryKey) == 0) return;

            // While streaming, the clip is polled each frame. Once it arrives it plays from the
            // seek time that PlayCurrentTrack kept.
            if (waitingForClipLoad)
            {
                var t = TrackLibrary.GetTrack(CategoryKey, currentTrackIndex);
                if (t != null && t.Clip != null)
                {
                    waitingForClipLoad = false;
                    PlayClip(t, pendingSeekTime);
                }
                return;
            }

            // 曲目结束继续下一首(跳过刚开始播放的瞬间)
            if (audioSource.clip != null && !audioSource.isPlaying && Time.unscaledTime - trackStartTime > 0.5f)
            {
                // 联机时只让主机推进曲目,保持所有人同步
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    RequestSetTrack(TrackLibrary.WrapIndex(CategoryKey, currentTrackIndex + 1));
            }
        }

        /// <summary>
        /// Returns a 0–1 beat value, or a flat 0.28 when photosensitivity mode is on. At 48000 Hz a
        /// bin is 46.875 Hz, so bins 1–3 are summed (bin 4 at 187.5 Hz passes the 180 Hz cutoff),
        /// and bin 0 is skipped. The transient is the relative rise over the average: an average of
        /// 0.1 and an RMS of 0.15 give 0.5. The 0.001 floor avoids dividing by zero. The average
        /// follows with a time constant of about 1/3 s, and beat decays with a rate of 8 per
        /// second, both independent of frame rate.
        /// </summary>
        float PlaybackPulse()
        {
            if (SemiFunc.Photosensitivity()) return 0.28f;
            audioSource.GetSpectrumData(spectrum, 0, FFTWindow.BlackmanHarris);
            float binHz = AudioSettings.outputSampleRate / (2f * spectrum.Length);
            float bass = 0f;
            for (int i = 1; i < spectrum.Length && i * binHz <= 180f; i++) bass += spectrum[i] * spectrum[i];
            float rms = Mathf.Sqrt(bass);
            float transient = Mathf.Clamp01((rms - bassAverage) / Mathf.Max(0.001f, bassAverage));
            bassAverage = Mathf.Lerp(bassAverage, rms, 1f - Mathf.Exp(-3f * Time.deltaTime));
            beat = Mathf.Max(transient, beat * Mathf.Exp(-8f * Time.deltaTime));
            return beat;
        }

        void UpdatePlaybackVisuals()
        {
            bool isHeldLocal = physGrabObject != null && physGrabObject.grabbed;
            bool isEquippedLocal = itemEquippable != null && itemEquippable.IsEquipped();

            if (isPlaying && audioSource != null && audioSource.isPlaying)
            {
                float pulse = PlaybackPulse();
                // Speakers grow by at most 1.8% at a full pulse.
                float scaleDelta = 0.018f * pulse;
                if (speaker1 != null) speaker1.localScale = speaker1BaseScale * (1f + scaleDelta);
                if (speaker2 != null) speaker2.localScale = speaker2BaseScale * (1f + scaleDelta);

                // Intensity ranges from 0.095 up to 0.265 for the "hachimi" texture prefix, or up
                // to 0.36 for the others.
                float lightIntensity = 0.5f * Mathf.Lerp(0.19f, variantInfo.TexturePrefix == "hachimi" ? 0.53f : 0.72f, pulse);
                Color accent = AccentColor;

                // Shell emission is set directly, with no easing: white scaled between 0.85 and
                // 2.45 by the pulse.
                foreach (var m in shellMaterials) m.SetColor("_EmissionColor", Color.white * Mathf.Lerp(0.85f, 2.45f, pulse));

                // Eases toward the accent at deltaTime × 15, about a quarter of the remaining gap
                // per frame at 60 fps.
                if (speaker1Mat != null)
                    speaker1Mat.SetColor("_EmissionColor", Color.Lerp(speaker1Mat.GetColor("_EmissionColor"), accent, Time.deltaTime * 15f));
                if (speaker2Mat != null)
                    speaker2Mat.SetColor("_EmissionColor", Color.Lerp(speaker2Mat.GetColor("_EmissionColor"), accent, Time.deltaTime * 15f));

                if (light1 != null)
                {
                    light1.enabled = true;
                    light1.color = accent;
                    light1.intensity = Mathf.Lerp(light1.intensity, lightIntensity, Time.deltaTime * 15f);
                }
                if (light2 != null)
                {
                    light2.enabled = true;
                    light2.color = accent;
                    light2.intensity = Mathf.Lerp(light2.intensity, lightIntensity, Time.deltaTime * 15f);
                }

                // 本地手持时覆盖最小抓取距离
                if (isHeldLocal && !isEquippedLocal)
                {
                    foreach (var grabber in physGrabObject.playerGrabbing)
                        if (grabber != null && grabber.isLocal)
                            grabber.OverrideMinimumGrabDistance(1.15f);
                }
            }
            else
            {
                // Zeroing the average means the first playing frame gives rms / 0.001, which
                // clamps to a full pulse of 1.
                beat = bassAverage = 0f;
                FadeOutLightsAndSpeakers();
            }
        }

        /// <summary>
        /// Everything eases back at deltaTime × 6; a light switches off once its intensity drops
        /// below 0.02.
        /// </summary>
        void FadeOutLightsAndSpeakers()
        {
            if (speaker1 != null) speaker1.localScale = Vector3.Lerp(speaker1.localScale, speaker1BaseScale, Time.deltaTime * 6f);
            if (speaker2 != null) speaker2.localScale = Vector3.Lerp(speaker2.localScale, speaker2BaseScale, Time.deltaTime * 6f);

            if (speaker1Mat != null) speaker1Mat.SetColor("_EmissionColor", Color.Lerp(speaker1Mat.GetColor("_EmissionColor"), Color.black, Time.deltaTime * 6f));
            if (speaker2Mat != null) speaker2Mat.SetColor("_EmissionColor", Color.Lerp(speaker2Mat.GetColor("_EmissionColor"), Color.black, Time.deltaTime * 6f));
            foreach (var m in shellMaterials) m.SetColor("_EmissionColor", Color.Lerp(m.GetColor("_EmissionColor"), Color.black, Time.deltaTime * 6f));

            if (light1 != null && light1.enabled)
            {
                light1.intensity = Mathf.Lerp(light1.intensity, 0f, Time.deltaTime * 6f);
                if (light1.intensity < 0.02f) light1.enabled = false;
            }
            if (light2 != null && light2.enabled)
            {
                light2.intensity = Mathf.Lerp(light2.intensity, 0f, Time.deltaTime * 6f);
                if (light2.intensity < 0.02f) light2.enabled = false;
            }
        }

        // ----------------------------------------------------------------
        // 播放控制
        // ----------------------------------------------------------------
        void OnToggleChanged(bool newState)
        {
            // The master (or a single player) rebroadcasts the current index so every client
            // starts the same track; other clients only play locally.
            if (newState)
            {
                isPlaying = true;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                    RequestSetTrack(currentTrackIndex);   // 复用当前曲目并广播
                else
                    PlayCurrentTrack(pendingSeekTime);
            }
            else
            {
                // Clearing the wait flag stops a clip that finishes loading later from starting on
                // its own.
                isPlaying = false;
                waitingForClipLoad = false;
                pendingSeekTime = 0f;
                if (audioSource != null) audioSource.Stop();
            }
        }

        // 新玩家加入时,由主机把当前状态同步给它
        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            // Only the master answers, and only when the view has a valid ID.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (photonView == null || photonView.ViewID == 0) return;

            if (isPlaying)
            {
                // The current position is sent so the joiner can seek to it; it is 0 if nothing is
                // audible yet.
                float t = (audioSource != null && audioSource.isPlaying) ? audioSource.time : 0f;
                photonView.RPC("RPC_SyncTrack", newPlayer, currentTrackIndex, TrackLibrary.CurrentSeed, t, boomboxVolume);
            }
            else
            {
                photonView.RPC("RPC_SetVolume", newPlayer, boomboxVolume);
            }
        }

        public void RequestAdjustVolume(float delta)
        {
            // Rounds to 0.1 steps and clamps, so 1.8 + 0.5 gives 2.3, which becomes 2.0.
            float newVolume = Mathf.Clamp(Mathf.Round((boomboxVolume + delta) * 10f) / 10f, 0f, 2f);
            // With a valid view in multiplayer, RpcTarget.All runs the RPC on the sender as well;
            // otherwise the volume is applied locally only.
            if (GameManager.Multiplayer() && photonView != null && photonView.ViewID != 0)
                photonView.RPC("RPC_SetVolume", RpcTarget.All, newVolume);
            else
                ApplyVolume(newVolume);
        }

        [PunRPC]
        void RPC_SetVolume(float vol)
        {
            ApplyVolume(vol);
        }

        void ApplyVolume(float vol)
        {
            boomboxVolume = Mathf.Clamp(vol, 0f, 2f);
            if (audioSource != null) audioSource.volume = boomboxVolume;
            // The HUD shows the percentage only to a player who holds this boombox or carries it
            // equipped.
            if (IsLocalRelevant()) BoomboxHud.ShowVolume(Mathf.RoundToInt(boomboxVolume * 100f));
        }

        /// <summary>
        /// delta may be negative; WrapIndex brings it back into range. Nothing happens while
        /// stopped or when the category is empty.
        /// </summary>
        public void RequestNextTrack(int delta)
        {
            if (!isPlaying || TrackLibrary.GetTrackCount(CategoryKey) == 0) return;
            RequestSetTrack(TrackLibrary.WrapIndex(CategoryKey, currentTrackIndex + delta));
        }

        public void RequestRandomTrack()
        {
            if (!isPlaying || TrackLibrary.GetTrackCount(CategoryKey) == 0) return;
            // The current index is passed to GetRandomIndex along with the category.
            RequestSetTrack(TrackLibrary.GetRandomIndex(CategoryKey, currentTrackIndex));
        }

        /// <summary>
        /// The playback time is always 0 here, so every client starts the new track at its
        /// beginning; the seed and volume go with it.
        /// </summary>
        void RequestSetTrack(int trackIndex)
        {
            if (GameManager.Multiplayer() && photonView != null && photonView.ViewID != 0)
                photonView.RPC("RPC_SyncTrack", RpcTarget.All, trackIndex, TrackLibrary.CurrentSeed, 0f, boomboxVolume);
            else
                ApplyTrack(trackIndex, TrackLibrary.CurrentSeed, 0f, boomboxVolume);
        }

        [PunRPC]
        void RPC_SyncTrack(int trackIndex, int seed, float playbackTime, float volume)
        {
            ApplyTrack(trackIndex, seed, playbackTime, volume);
        }

        /// <summary>
        /// EnsureSeed runs before the index is wrapped and its track looked up. A toggle already on
        /// at wake never flips, so it counts as playing here. A client that is not playing only
        /// records the index, volume and playback time.
        /// </summary>
        void ApplyTrack(int trackIndex, int seed, float playbackTime, float volume)
        {
            boomboxVolume = Mathf.Clamp(volume, 0f, 2f);
            TrackLibrary.EnsureSeed(seed);
            currentTrackIndex = TrackLibrary.WrapIndex(CategoryKey, trackIndex);
            if (itemToggle != null && itemToggle.toggleState) isPlaying = true;
            if (isPlaying) PlayCurrentTrack(playbackTime);
            else pendingSeekTime = playbackTime;
        }

        void PlayCurrentTrack(float seekTime = 0f)
        {
            var entry = TrackLibrary.GetTrack(CategoryKey, currentTrackIndex);
            if (entry == null) return;
            if (entry.Clip == null)
            {
                waitingForClipLoad = true;
                pendingSeekTime = seekTime;
                // Playback is left to the waiting branch in UpdateAudioPlayback once the clip
                // exists.
                TrackLibrary.RequestStreamClip(entry);   // 异步流式读取,读完回到 waitingForClipLoad 分支播放
                return;
            }
            PlayClip(entry, seekTime);
        }

        void PlayClip(TrackEntry entry, float seekTime = 0f)
        {
            if (audioSource == null || entry.Clip == null) return;
            audioSource.Stop();
            audioSource.clip = entry.Clip;
            // A seek is applied only between 0.1 s and the clip length; anything else starts from
            // 0.
            if (seekTime > 0.1f && seekTime < entry.Clip.length)
                audioSource.time = seekTime;
            audioSource.Play();
            // Recorded after Play so the end-of-track check waits 0.5 s from this point.
            trackStartTime = Time.unscaledTime;
        }

        // ----------------------------------------------------------------
        public bool IsLocalHeld()
        {
            // True when any grabber of a grabbed object is the local player.
            if (physGrabObject == null || !physGrabObject.grabbed) return false;
            foreach (var g in physGrabObject.playerGrabbing)
                if (g != null && g.isLocal) return true;
            return false;
        }
        public bool IsLocalOwnedInInventory()
        {
            if (itemEquippable == null || !itemEquippable.IsEquipped()) return false;
            var owner = itemEquippable.GetOwnerPlayerAvatar();
            // Equipped and owned by the local player's avatar instance.
            return owner != null && owner == PlayerAvatar.instance;
        }
        public bool IsLocalRelevant() => IsLocalHeld() || IsLocalOwnedInInventory();
        public bool IsPlaying => isPlaying;

        public string CurrentTrackTitle
        {
            get
            {
                // Returns an empty title when the index has no track, such as in an empty
                // category.
                var t = TrackLibrary.GetTrack(CategoryKey, currentTrackIndex);
                return t == null ? string.Empty : t.Title;
            }
        }
        public string CurrentLyric
        {
            get
            {
                TryGetCurrentLyric(out var text, out _);
                return text;
            }
        }
        /// <summary>
        /// Returns false, with empty text and zero progress, unless a clip is actually audible;
        /// otherwise the lyric is looked up at the source's current playback time.
        /// </summary>
        public bool TryGetCurrentLyric(out string text, out float progress)
        {
            text = string.Empty;
            progress = 0f;
            if (!isPlaying || audioSource == null || !audioSource.isPlaying) return false;
            var track = TrackLibrary.GetTrack(CategoryKey, currentTrackIndex);
            return track != null && track.TryGetLyricStateAt(audioSource.time, out text, out progress);
        }
    }
}
