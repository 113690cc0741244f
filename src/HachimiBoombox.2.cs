/*
 * Turns an item into a networked music player whose sound comes from a separate 3D AudioSource
 * object, moved each frame to the equipping player's avatar or to the item's grab point. Toggle
 * changes seen in Update start or stop playback. The master client or a singleplayer game picks
 * the track and broadcasts index, seed, seek time and volume through RPC_SyncTrack, and every
 * receiver runs ApplyTrack. A clip that is not loaded yet is retried each frame through
 * waitingForClipLoad and pendingSeekTime. Volume changes travel through RPC_SetVolume, and players
 * who join get the current track and position.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace WELVOTO.HachimiMusic.REPO
{
    /// <summary>
    /// Per-item boombox behaviour. Every instance owns its own standalone audio-host
    /// GameObject that follows the item or its owner. The master client sets the playback
    /// state, clients follow via RPCs, and joining players are synced with the current track.
    /// </summary>
    public class HachimiBoombox : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Instances are added in Awake and removed in OnDestroy, so the list holds boomboxes that
        /// have woken and not yet been destroyed.
        /// </summary>
        public static readonly List<HachimiBoombox> ActiveBoomboxes = new List<HachimiBoombox>();

        public Transform speaker1;
        public Transform speaker2;
        public Light light1;
        public Light light2;

        /// <summary>
        /// These are fetched in Awake and may be null; the code below checks for null before it
        /// uses them.
        /// </summary>
        private PhysGrabObject physGrabObject;
        private ItemEquippable itemEquippable;
        private ItemToggle itemToggle;

        // own standalone audio host, positioned separately, spatial 3D
        private GameObject audioHost;
        /// <summary>
        /// The volume is rewritten every frame by UpdateAudioPlayback, so a value set elsewhere
        /// lasts at most one frame.
        /// </summary>
        private AudioSource audioSource;

        /// <summary>
        /// Renderer.material returns a per-renderer instance, so these copies belong to this
        /// component and are destroyed in OnDestroy.
        /// </summary>
        private Material speaker1Mat;
        private Material speaker2Mat;

        /// <summary>
        /// Local playback flag, set by toggle edges or by ApplyTrack; while it is false,
        /// UpdateAudioPlayback stops the source every frame.
        /// </summary>
        private bool isPlaying;
        private int currentTrackIndex;
        /// <summary>
        /// Last toggle value seen, compared each frame to detect on/off edges.
        /// </summary>
        private bool prevToggleState;

        /// <summary>
        /// Unscaled time of the last PlayClip; auto-advance waits until more than 0.5 s has passed
        /// since it.
        /// </summary>
        private float trackStartTime;
        /// <summary>
        /// Set when the current track's clip is still null; cleared once the clip appears or the
        /// toggle turns off.
        /// </summary>
        private bool waitingForClipLoad;
        // playback time a sync asked for, kept while the clip loads or until the toggle switches on
        private float pendingSeekTime;
        /// <summary>
        /// Captured in Awake; the pulse multiplies these and the fade eases back toward them.
        /// </summary>
        private Vector3 speaker1BaseScale = Vector3.one;
        private Vector3 speaker2BaseScale = Vector3.one;

        // default volume
        private float boomboxVolume = 0.85f;

        private void Awake()
        {
            ActiveBoomboxes.Add(this);
            // The configured volume is clamped to 0..2, the same range every later volume path
            // uses.
            boomboxVolume = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f);

            physGrabObject = GetComponent<PhysGrabObject>();
            itemEquippable = GetComponent<ItemEquippable>();
            itemToggle = GetComponent<ItemToggle>();

            if (itemToggle != null)
            {
                itemToggle.autoTurnOffWhenEquipped = false;
                // Seeding with the current value means Update reacts only to later changes, not to
                // the state at wake.
                prevToggleState = itemToggle.toggleState;
            }

            if (speaker1 != null)
            {
                speaker1BaseScale = speaker1.localScale;
                Renderer r1 = speaker1.GetComponent<Renderer>();
                if (r1 != null) speaker1Mat = r1.material;
            }
            if (speaker2 != null)
            {
                speaker2BaseScale = speaker2.localScale;
                Renderer r2 = speaker2.GetComponent<Renderer>();
                if (r2 != null) speaker2Mat = r2.material;
            }

            if (light1 != null) light1.enabled = false;
            if (light2 != null) light2.enabled = false;

            // The audio host is created last, after the component lookups.
            CreateAudioHost();
        }

        private void CreateAudioHost()
        {
            // standalone object, not parented to the item
            audioHost = new GameObject("HachimiAudioHost_" + GetInstanceID());
            audioSource = audioHost.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // Without looping, a finished clip leaves isPlaying false, and that is the signal
            // UpdateAudioPlayback uses to advance.
            audioSource.loop = false;
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            // With linear rolloff the track is at full volume within 2.5 m, fades evenly, and is
            // silent beyond 24 m.
            audioSource.minDistance = 2.5f;
            audioSource.maxDistance = 24f;
            audioSource.dopplerLevel = 0f;
            if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
            {
                audioSource.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }
        }

        private void OnDestroy()
        {
            ActiveBoomboxes.Remove(this);
            if (speaker1Mat != null) Destroy(speaker1Mat);
            if (speaker2Mat != null) Destroy(speaker2Mat);
            // The host is not a child of the item, so it would outlive the item unless it is
            // destroyed here.
            if (audioHost != null)
            {
                Destroy(audioHost);
            }
        }

        private void Update()
        {
            // The toggle edge is handled first, so playback and visuals in the same frame already
            // reflect the new state.
            if (itemToggle != null && itemToggle.toggleState != prevToggleState)
            {
                prevToggleState = itemToggle.toggleState;
                OnToggleChanged(itemToggle.toggleState);
            }

            UpdateAudioHostPosition();
            UpdateAudioPlayback();
            UpdateVisualsAndHeadBob();
        }

        private void UpdateAudioHostPosition()
        {
            if (audioHost == null) return;

            // An equipped item puts the sound 1.1 m above its owner; if the owner avatar is null
            // it falls through to the grab center.
            if (itemEquippable != null && itemEquippable.IsEquipped())
            {
                PlayerAvatar avatar = itemEquippable.GetOwnerPlayerAvatar();
                if (avatar != null)
                {
                    audioHost.transform.position = avatar.transform.position + Vector3.up * 1.1f;
                    return;
                }
            }

            if (physGrabObject != null)
            {
                audioHost.transform.position = physGrabObject.centerPoint;
            }
            else
            {
                audioHost.transform.position = transform.position;
            }
        }

        private void UpdateAudioPlayback()
        {
            if (audioSource == null) return;
            audioSource.volume = Mathf.Clamp(boomboxVolume, 0f, 2f);

            if (!isPlaying)
            {
                if (audioSource.isPlaying) audioSource.Stop();
                return;
            }

            // With an empty library nothing is loaded or advanced, but a source that is already
            // playing keeps playing.
            if (TrackLibrary.TrackCount == 0) return;

            // start playback once the clip has finished loading
            if (waitingForClipLoad)
            {
                TrackEntry t = TrackLibrary.GetTrack(currentTrackIndex);
                if (t != null && t.Clip != null)
                {
                    waitingForClipLoad = false;
                    // The stored seek time is used here, so a sync that arrived before the clip
                    // loaded still resumes at the synced position.
                    PlayClip(t, pendingSeekTime);
                }
                return;
            }

            // auto-advance: when the clip finishes, master moves to the next track
            if (audioSource.clip != null && !audioSource.isPlaying &&
                (Time.unscaledTime - trackStartTime) > 0.5f)
            {
                // Only the master advances; other clients keep their stopped source until the
                // broadcast RPC_SyncTrack arrives.
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    RequestSetTrack(TrackLibrary.WrapIndex(currentTrackIndex + 1));
                }
            }
        }

        private void UpdateVisualsAndHeadBob()
        {
            // The effects need playing, held and not equipped together; any other combination
            // fades everything back.
            bool isHeld = physGrabObject != null && physGrabObject.grabbed;
            bool isEquipped = itemEquippable != null && itemEquippable.IsEquipped();

            // speaker pulse, lights and head bob while held and playing
            if (isPlaying && isHeld && !isEquipped)
            {
                // The 80 rad/s sine gives a fast scale wobble between 0.975 and 1.025 of the base
                // scale.
                float bob = 1f + Mathf.Sin(Time.time * 80f) * 0.025f;
                if (speaker1 != null) speaker1.localScale = speaker1BaseScale * bob;
                if (speaker2 != null) speaker2.localScale = speaker2BaseScale * bob;

                // The hue ping-pongs from 0 to 1 over 2 s and back; with photosensitivity on it
                // stays at 0.75 and the target intensity drops from 4 to 2.
                float time = Mathf.PingPong(Time.time * 0.5f, 1f);
                float intensity = 4f;
                if (SemiFunc.Photosensitivity())
                {
                    time = 0.75f;
                    intensity = 2f;
                }

                Color target = Color.HSVToRGB(time, 1f, 1f);

                // Lerping by deltaTime*15 eases toward the target; at 60 fps each frame covers a
                // quarter of the remaining difference.
                if (speaker1Mat != null) speaker1Mat.SetColor("_EmissionColor", Color.Lerp(speaker1Mat.GetColor("_EmissionColor"), target, Time.deltaTime * 15f));
                if (speaker2Mat != null) speaker2Mat.SetColor("_EmissionColor", Color.Lerp(speaker2Mat.GetColor("_EmissionColor"), target, Time.deltaTime * 15f));
                if (light1 != null)
                {
                    light1.enabled = true;
                    light1.color = target;
                    light1.intensity = Mathf.Lerp(light1.intensity, intensity, Time.deltaTime * 4f);
                }
                if (light2 != null)
                {
                    light2.enabled = true;
                    light2.color = target;
                    light2.intensity = Mathf.Lerp(light2.intensity, intensity, Time.deltaTime * 4f);
                }

                // head bob: camera aim for the local holder, head tilt for everyone holding it
                float aim = Mathf.Sin(Time.time * 15f) * 0.5f;
                // Both swings share the 15 rad/s phase; others holding it tilt by ±25, while the
                // local holder's UI avatar tilts by half that, ±12.5.
                float tilt = Mathf.Sin(Time.time * 15f) * 25f;
                // The block runs every frame while the condition holds, so these overrides are
                // reapplied each frame for every grabber.
                foreach (PhysGrabber g in physGrabObject.playerGrabbing)
                {
                    if (g == null) continue;
                    if (g.isLocal)
                    {
                        if (CameraAim.Instance != null) CameraAim.Instance.AdditiveAimY(aim);
                        g.OverrideGrabDistance(1f);
                        g.OverrideDisableRotationControls();
                        if (g.playerAvatar != null && g.playerAvatar.playerExpression != null)
                            g.playerAvatar.playerExpression.OverrideExpressionSet(4, 100f);
                        if (PlayerExpressionsUI.instance != null)
                        {
                            if (PlayerExpressionsUI.instance.playerExpression != null)
                                PlayerExpressionsUI.instance.playerExpression.OverrideExpressionSet(4, 100f);
                            if (PlayerExpressionsUI.instance.playerAvatarVisuals != null)
                                PlayerExpressionsUI.instance.playerAvatarVisuals.HeadTiltOverride(tilt * 0.5f);
                        }
                    }
                    else if (g.playerAvatar != null && g.playerAvatar.playerAvatarVisuals != null)
                    {
                        g.playerAvatar.playerAvatarVisuals.HeadTiltOverride(tilt);
                    }
                }
            }
            else
            {
                FadeOutLightsAndSpeakers();
            }
        }

        /// <summary>
        /// Scale and emission ease back at rate 6; lights switch off once intensity drops below
        /// 0.02, and only the playing branch turns them on again.
        /// </summary>
        private void FadeOutLightsAndSpeakers()
        {
            if (speaker1 != null) speaker1.localScale = Vector3.Lerp(speaker1.localScale, speaker1BaseScale, Time.deltaTime * 6f);
            if (speaker2 != null) speaker2.localScale = Vector3.Lerp(speaker2.localScale, speaker2BaseScale, Time.deltaTime * 6f);
            if (speaker1Mat != null) speaker1Mat.SetColor("_EmissionColor", Color.Lerp(speaker1Mat.GetColor("_EmissionColor"), Color.black, Time.deltaTime * 6f));
            if (speaker2Mat != null) speaker2Mat.SetColor("_EmissionColor", Color.Lerp(speaker2Mat.GetColor("_EmissionColor"), Color.black, Time.deltaTime * 6f));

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

        // ---------------------------------------------------------------- events

        private void OnToggleChanged(bool newState)
        {
            // Turning on lets the master rebroadcast the current index at seek 0, so everyone
            // restarts the track. A non-master plays locally, from any seek time stored while it
            // was off.
            if (newState)
            {
                isPlaying = true;
                if (SemiFunc.IsMasterClientOrSingleplayer())
                {
                    RequestSetTrack(currentTrackIndex);
                }
                else
                {
                    PlayCurrentTrack(IsLocalRelevant(), pendingSeekTime);
                }
            }
            else
            {
                isPlaying = false;
                waitingForClipLoad = false;
                // The pending seek is cleared so a later switch-on does not jump to a stale
                // position.
                pendingSeekTime = 0f;
                if (audioSource != null) audioSource.Stop();
            }
        }

        public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            // sync a joining player with the current playback state
            if (SemiFunc.IsMasterClientOrSingleplayer() && photonView != null && photonView.ViewID != 0)
            {
                if (isPlaying)
                {
                    // The position is sent only while the source is actually playing; during a
                    // clip load the joiner starts at 0.
                    float t = audioSource != null && audioSource.isPlaying ? audioSource.time : 0f;
                    photonView.RPC("RPC_SyncTrack", newPlayer, currentTrackIndex, TrackLibrary.CurrentSeed, t, boomboxVolume);
                }
                else
                {
                    // A stopped boombox still sends its volume, so the joiner's HUD and later
                    // playback match.
                    photonView.RPC("RPC_SetVolume", newPlayer, boomboxVolume);
                }
            }
        }

        // ----------------------------------------------------------- controls

        public void RequestAdjustVolume(float delta)
        {
            // The new value is rounded to one decimal and clamped, e.g. 2.0 with delta 0.1 gives
            // 2.1 and then 2. Any client can call this, and the RPC reaches the sender too.
            float v = Mathf.Clamp(Mathf.Round((boomboxVolume + delta) * 10f) / 10f, 0f, 2f);
            if (GameManager.Multiplayer() && photonView != null && photonView.ViewID != 0)
            {
                photonView.RPC("RPC_SetVolume", RpcTarget.All, v);
            }
            else
            {
                ApplyVolume(v);
            }
        }

        [PunRPC]
        private void RPC_SetVolume(float vol)
        {
            ApplyVolume(vol);
        }

        private void ApplyVolume(float vol)
        {
            boomboxVolume = Mathf.Clamp(vol, 0f, 2f);
            if (audioSource != null) audioSource.volume = boomboxVolume;
            if (IsLocalRelevant())
            {
                // The HUD shows a percentage, e.g. 0.85 shows as 85, and only to a player holding
                // or equipping this boombox.
                BoomboxHud.ShowVolume(Mathf.RoundToInt(boomboxVolume * 100f));
            }
        }

        public void RequestNextTrack(int delta)
        {
            // Requests are ignored while the boombox is off or the library is empty; delta may be
            // negative, and WrapIndex keeps the result in range.
            if (!isPlaying || TrackLibrary.TrackCount == 0) return;
            int newIndex = TrackLibrary.WrapIndex(currentTrackIndex + delta);
            RequestSetTrack(newIndex);
        }

        public void RequestRandomTrack()
        {
            if (!isPlaying || TrackLibrary.TrackCount == 0) return;
            int newIndex = TrackLibrary.GetRandomIndex(currentTrackIndex);
            RequestSetTrack(newIndex);
        }

        private void RequestSetTrack(int trackIndex)
        {
            // Here the seek time is always 0. In multiplayer the sender gets the RPC too, so it
            // changes track through RPC_SyncTrack and not directly. No master check is made here.
            if (GameManager.Multiplayer() && photonView != null && photonView.ViewID != 0)
            {
                photonView.RPC("RPC_SyncTrack", RpcTarget.All, trackIndex, TrackLibrary.CurrentSeed, 0f, boomboxVolume);
            }
            else
            {
                ApplyTrack(trackIndex, TrackLibrary.CurrentSeed, 0f, boomboxVolume);
            }
        }

        // broadcast track state; every client applies it
        [PunRPC]
        private void RPC_SyncTrack(int trackIndex, int seed, float playbackTime, float volume)
        {
            // Receivers apply the broadcast as sent, including its volume, which replaces the
            // local one.
            ApplyTrack(trackIndex, seed, playbackTime, volume);
        }

        private void ApplyTrack(int trackIndex, int seed, float playbackTime, float volume)
        {
            boomboxVolume = Mathf.Clamp(volume, 0f, 2f);
            // The seed is applied before WrapIndex and the later GetTrack lookup use the library.
            TrackLibrary.EnsureSeed(seed);

            currentTrackIndex = TrackLibrary.WrapIndex(trackIndex);
            // a toggle already on at wake never flips, so it counts as playing here
            if (itemToggle != null && itemToggle.toggleState) isPlaying = true;
            if (isPlaying)
            {
                PlayCurrentTrack(IsLocalRelevant(), playbackTime);
            }
            else
            {
                // An off boombox keeps the synced time so that OnToggleChanged can resume from it
                // when switched on.
                pendingSeekTime = playbackTime;
            }
        }

        private void PlayCurrentTrack(bool showToast, float seekTime = 0f)
        {
            TrackEntry entry = TrackLibrary.GetTrack(currentTrackIndex);
            // An index with no entry leaves the state unchanged, and no retry is scheduled.
            if (entry == null) return;

            if (entry.Clip == null)
            {
                // Clip is still loading (or failed); try again next Update
                waitingForClipLoad = true;
                pendingSeekTime = seekTime;
                return;
            }

            PlayClip(entry, seekTime);
        }

        /// <summary>Currently playing track title.</summary>
        public string CurrentTrackTitle
        {
            get
            {
                TrackEntry t = TrackLibrary.GetTrack(currentTrackIndex);
                // Returns an empty string when the current index has no entry.
                return t == null ? string.Empty : t.Title;
            }
        }

        private void PlayClip(TrackEntry entry, float seekTime = 0f)
        {
            if (audioSource == null || entry.Clip == null) return;
            audioSource.Stop();
            audioSource.clip = entry.Clip;
            // resume at the synced playback position
            if (seekTime > 0.1f && seekTime < entry.Clip.length)
            {
                audioSource.time = seekTime;
            }
            audioSource.Play();
            // The start time is reset here so the auto-advance guard counts from this play.
            trackStartTime = Time.unscaledTime;
        }

        // ---------------------------------------------------------- hotkey gating

        public bool IsLocalHeld()
        {
            if (physGrabObject == null || !physGrabObject.grabbed) return false;
            // Returns true as soon as any grabber in the list is local.
            foreach (PhysGrabber g in physGrabObject.playerGrabbing)
            {
                if (g != null && g.isLocal) return true;
            }
            return false;
        }

        public bool IsLocalOwnedInInventory()
        {
            // in-inventory = equipped by the local player
            if (itemEquippable == null || !itemEquippable.IsEquipped()) return false;
            PlayerAvatar owner = itemEquippable.GetOwnerPlayerAvatar();
            // Equipped counts as local only when the owner is the PlayerAvatar.instance avatar.
            return owner != null && owner == PlayerAvatar.instance;
        }

        public bool IsLocalRelevant()
        {
            // This decides who sees the volume HUD and whether a sync marks its play as local.
            return IsLocalHeld() || IsLocalOwnedInInventory();
        }

        /// <summary>
        /// Exposes the local flag, which follows the toggle and ApplyTrack, not the AudioSource.
        /// </summary>
        public bool IsPlaying => isPlaying;
    }
}
