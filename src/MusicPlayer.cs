/*
 * Plays random clips from Plugin.MusicSounds in a loop. Update polls each frame, and once the
 * cooldown has passed and the previous clip's temporary GameObject is gone, PlayMusic creates a
 * new one with an AudioSource that is destroyed when the clip ends. Stop blocks any further clips
 * and starts a fade-out coroutine, which ends by destroying the clip object and this component.
 */
using System.Collections;
using JetBrains.Annotations;

namespace RealBackroomsPatch;

using UnityEngine;

public class MusicPlayer : MonoBehaviour
{
    private const int MUSIC_COOLDOWN = 1000;
    private const float VOLUME_DECREASE_STEP = 0.05f;

    private readonly System.Random _random = new System.Random();
    /// <summary>
    /// The first clip waits one full cooldown after the component is created.
    /// </summary>
    private long _nextTimePlaying = UnixTime.GetCurrentTime() + MUSIC_COOLDOWN;
        
    [CanBeNull] private AudioSource _audioSource = null;
    private int? _instanceId = null;

    private bool _shouldStop = false;

    private void Update()
    {
        if (_shouldStop) return;
        
        var currentTime = UnixTime.GetCurrentTime();

        if (_nextTimePlaying > currentTime) return;
        // The stored instance id tracks the clip object, so a new clip never starts while the
        // previous one still exists.
        if (_instanceId != null && Object.FindObjectFromInstanceID((int) _instanceId) != null) return;

        PlayMusic();
    }

    private void PlayMusic()
    {
        var currentTimeStamp = UnixTime.GetCurrentTime();
        
        // Get a random clip from the music sounds list
        var randomMusicIndex = _random.Next(0, Plugin.MusicSounds.Count);
        // Next excludes its upper bound, so indices run from 0 to Count-1; with an empty list Next
        // returns 0 and this indexer throws.
        var clip = Plugin.MusicSounds[randomMusicIndex];
        
        Plugin.DebugLog($"Playing clip '{clip.name}' ({randomMusicIndex})");

        // Create a temporary game object for the music
        var temporaryMusicAudio = new GameObject("TemporaryMusicAudio");
        this._instanceId = temporaryMusicAudio.GetInstanceID();
        this._audioSource = temporaryMusicAudio.AddComponent<AudioSource>();
        
        System.Diagnostics.Debug.Assert(_audioSource != null, $"{nameof(_audioSource)} != null");
        _audioSource.clip = clip;
        _audioSource.volume = 0.5f;
        _audioSource.Play();

        // Setting the _nextTimePlaying to the duration of the music + MUSIC_COOLDOWN to have a cooldown in-between the music
        this._nextTimePlaying = currentTimeStamp + MUSIC_COOLDOWN + (long)(clip.length * 1000);

        // Destroy the temporary game object
        Object.Destroy(temporaryMusicAudio, clip.length);
    }

    public void Stop()
    {
        this._shouldStop = true;
        StartCoroutine(FadeOutMusic());
    }

    private void TerminateMusic()
    {
        if (_instanceId != null)
        {
            var foundObject = Object.FindObjectFromInstanceID((int) _instanceId);
            if (foundObject != null) Object.Destroy(foundObject);
        }
        
        Object.Destroy(this);
    }

    private IEnumerator FadeOutMusic()
    {
        if (_audioSource == null)
        {
            TerminateMusic();
            yield break;
        }
        
        // Terminate if the music is not playing
        if (!this._audioSource.isPlaying)
        {
            TerminateMusic();
            yield break;
        }

        // Volume drops by 0.05 per second of frame time, so a fade from the starting 0.5 takes
        // about 10 seconds unless the clip ends first.
        this._audioSource.volume -= MusicPlayer.VOLUME_DECREASE_STEP * Time.deltaTime;

        // Destroy the object if its volume is down to 0
        if (_audioSource.volume <= 0f)
        {
            TerminateMusic();
            yield break;
        }

        yield return new WaitForEndOfFrame();
        
        // Yielding the nested coroutine runs the next step after the frame ends, and this repeats
        // until one of the exits above calls TerminateMusic.
        yield return this.FadeOutMusic();
    }
}
