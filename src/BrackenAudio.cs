/*
 * Loads up to three audio clips from files beside the plugin and plays them through looping and
 * one-shot sources on a component. A coroutine in the bank finds each clip's file by searching
 * folders, then names, then extensions, loads it with a web request, and stores it in static
 * properties. The controller reads those properties, assigning clips lazily until loading has
 * finished. Build has to run before SetAngerActive, SetMovementLevel or PlayCrack, since they use
 * the sources it creates. Update then fades loop volumes toward the targets those methods set.
 */
#nullable disable
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace RenraVo;

internal static class BrackenAudioBank
{
    /// <summary>
    /// The empty entry makes the plugin directory itself the first place searched, and array order
    /// sets precedence between folders.
    /// </summary>
    private static readonly string[] SearchFolders =
    [
        string.Empty,
        "Audio",
        "Bracken Assets",
        Path.Combine("Bracken Assets", "Audio")
    ];

    private static readonly string[] AngerNames = ["angered", "Angered", "anger", "Anger"];
    private static readonly string[] CrackNames = ["crack_neck", "CrackNeck", "crackneck", "crack"];
    private static readonly string[] ScurryNames = ["scurry", "Scurry"];
    private static readonly string[] Extensions = [".ogg", ".wav", ".mp3"];

    /// <summary>
    /// _started blocks a second load. _loaded turns true only after all three attempts, including
    /// ones that failed or found no file.
    /// </summary>
    private static bool _started;
    private static bool _loaded;

    internal static AudioClip AngerClip { get; private set; }
    internal static AudioClip CrackClip { get; private set; }
    internal static AudioClip ScurryClip { get; private set; }
    internal static bool Loaded => _loaded;

    /// <summary>
    /// Clips load one after another. A second call returns at once, even while the first is still
    /// running, and any clip that is not found stays null.
    /// </summary>
    internal static IEnumerator LoadAudioAsync(string pluginDirectory, ManualLogSource log)
    {
        if (_started)
            yield break;

        _started = true;
        yield return LoadClipAsync(pluginDirectory, AngerNames, clip => AngerClip = clip, log);
        yield return LoadClipAsync(pluginDirectory, CrackNames, clip => CrackClip = clip, log);
        yield return LoadClipAsync(pluginDirectory, ScurryNames, clip => ScurryClip = clip, log);
        _loaded = true;
        log.LogInfo($"Bracken audio load complete. anger={AngerClip != null}, crack={CrackClip != null}, scurry={ScurryClip != null}");
    }

    private static IEnumerator LoadClipAsync(
        string pluginDirectory,
        IReadOnlyList<string> names,
        Action<AudioClip> assign,
        ManualLogSource log)
    {
        // When no candidate exists the method stops without a warning, leaving that clip null.
        string path = ResolveClipPath(pluginDirectory, names);
        if (string.IsNullOrEmpty(path))
            yield break;

        var audioType = GetAudioType(path);
        // AbsoluteUri turns the local path into the file URI the request expects. The using
        // declaration disposes the request when the coroutine ends.
        using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, audioType);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            log.LogWarning($"Failed to load Bracken audio clip from {path}: {request.error}");
            yield break;
        }

        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
        clip.name = Path.GetFileNameWithoutExtension(path);
        // HideAndDontSave keeps the clip out of the hierarchy and out of scene saving and
        // unused-asset unloading.
        clip.hideFlags = HideFlags.HideAndDontSave;
        assign(clip);
    }

    private static string ResolveClipPath(string pluginDirectory, IReadOnlyList<string> names)
    {
        // Folder is the outermost loop, then name, then extension. So "anger.ogg" in the plugin
        // root wins over "Audio/angered.ogg", while "Audio/angered.wav" wins over "Bracken
        // Assets/angered.ogg".
        foreach (string folder in SearchFolders)
        {
            string basePath = string.IsNullOrEmpty(folder) ? pluginDirectory : Path.Combine(pluginDirectory, folder);
            if (!Directory.Exists(basePath))
                continue;

            foreach (string name in names)
            {
                foreach (string extension in Extensions)
                {
                    string candidate = Path.Combine(basePath, name + extension);
                    if (File.Exists(candidate))
                        return candidate;
                }
            }
        }

        return null;
    }

    private static AudioType GetAudioType(string path)
    {
        // The extension is lowercased, so ".WAV" maps to WAV. Every other extension falls through
        // to Ogg Vorbis.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => AudioType.WAV,
            ".mp3" => AudioType.MPEG,
            _ => AudioType.OGGVORBIS
        };
    }
}

internal sealed class BrackenAudioController : MonoBehaviour
{
    private AudioSource _angerLoopSource;
    private AudioSource _movementLoopSource;
    private AudioSource _oneShotSource;
    private bool _built;
    private bool _clipsAssigned;
    private float _angerTargetVolume;
    private float _movementTargetVolume;
    /// <summary>
    /// Starting at 1 keeps the movement loop's pitch steady until the first SetMovementLevel call.
    /// </summary>
    private float _movementTargetPitch = 1f;

    internal bool Ready => _built;

    internal void Build()
    {
        // A repeated call only retries routing and clip assignment, so sources are never
        // duplicated.
        if (_built)
        {
            EnsureAudioRouting();
            EnsureClipsAssigned();
            return;
        }

        // The anger loop reaches further (28 units) than the scurry loop and crack (18).
        _angerLoopSource = CreateSource("BrackenAngerLoop", true, 4f, 28f);
        _movementLoopSource = CreateSource("BrackenScurryLoop", true, 3f, 18f);
        _oneShotSource = CreateSource("BrackenCrack", false, 3f, 18f);
        _built = true;
        EnsureAudioRouting();
        EnsureClipsAssigned();
    }

    internal void SetAngerActive(bool active)
    {
        // Deactivating only zeroes the target. Update then fades the loop out at 1.4 per second
        // and stops it.
        _angerTargetVolume = active ? 0.75f : 0f;
        if (!active)
            return;

        EnsureClipsAssigned();
        if (_angerLoopSource.clip != null && !_angerLoopSource.isPlaying)
        {
            // Pitch is chosen once per start. Update passes the source's own pitch as its target,
            // so this pitch holds until the next start.
            _angerLoopSource.pitch = UnityEngine.Random.Range(0.90f, 1.20f);
            _angerLoopSource.time = 0f;
            _angerLoopSource.volume = 0f;
            _angerLoopSource.Play();
        }
    }

    internal void SetMovementLevel(float amount)
    {
        amount = Mathf.Clamp01(amount);
        // For example, amount 0.5 gives volume 0.15 and pitch 0.80 + 0.45 × 0.5 = 1.025.
        _movementTargetVolume = 0.30f * amount;
        _movementTargetPitch = Mathf.Lerp(0.80f, 1.25f, amount);

        // Near-zero input only lowers the targets and never starts playback.
        if (amount <= 0.01f)
            return;

        EnsureClipsAssigned();
        if (_movementLoopSource.clip != null && !_movementLoopSource.isPlaying)
        {
            _movementLoopSource.time = 0f;
            _movementLoopSource.volume = 0f;
            _movementLoopSource.Play();
        }
    }

    internal void PlayCrack()
    {
        EnsureClipsAssigned();
        if (_oneShotSource.clip == null)
            return;

        _oneShotSource.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
        _oneShotSource.volume = 1f;
        // PlayOneShot lets successive cracks overlap instead of restarting one another.
        _oneShotSource.PlayOneShot(_oneShotSource.clip, 1f);
    }

    internal void StopAll()
    {
        // The loops fade out through Update rather than stopping abruptly.
        _angerTargetVolume = 0f;
        _movementTargetVolume = 0f;
        if (_built && _oneShotSource.isPlaying)
            _oneShotSource.Stop();
    }

    private void Update()
    {
        if (!_built)
            return;

        EnsureAudioRouting();
        EnsureClipsAssigned();
        UpdateLoop(_angerLoopSource, _angerTargetVolume, 2.2f, 1.4f, _angerLoopSource.pitch);
        UpdateLoop(_movementLoopSource, _movementTargetVolume, 4.6f, 3.2f, _movementTargetPitch);
    }

    private void UpdateLoop(AudioSource source, float targetVolume, float fadeInSpeed, float fadeOutSpeed, float pitchTarget)
    {
        // Pitch eases toward its target at 8 × deltaTime per frame. Volume moves linearly, so
        // anger goes from 0 to 0.75 in about 0.34 s at 2.2 per second.
        source.pitch = Mathf.Lerp(source.pitch, pitchTarget, 8f * Time.deltaTime);
        float speed = targetVolume > source.volume ? fadeInSpeed : fadeOutSpeed;
        source.volume = Mathf.MoveTowards(source.volume, targetVolume, speed * Time.deltaTime);

        // Stopping waits until both target and volume are near zero, so the next activation
        // restarts the loop from the beginning.
        if (targetVolume <= 0.001f && source.isPlaying && source.volume <= 0.001f)
            source.Stop();
    }

    private void EnsureClipsAssigned()
    {
        if (_clipsAssigned)
            return;

        // With nothing loaded yet, there is nothing to assign.
        if (BrackenAudioBank.AngerClip == null && BrackenAudioBank.CrackClip == null && BrackenAudioBank.ScurryClip == null)
            return;

        _angerLoopSource.clip = BrackenAudioBank.AngerClip;
        _movementLoopSource.clip = BrackenAudioBank.ScurryClip;
        _oneShotSource.clip = BrackenAudioBank.CrackClip;
        // This flag stays false until loading completes, so assignment repeats each frame and
        // picks up clips as they arrive.
        _clipsAssigned = BrackenAudioBank.Loaded;
    }

    private void EnsureAudioRouting()
    {
        // The mixer group can be missing early on, and Update retries routing every frame until it
        // appears.
        AudioMixerGroup group = AudioManager.instance != null ? AudioManager.instance.SoundMasterGroup : null;
        if (group == null)
            return;

        _angerLoopSource.outputAudioMixerGroup = group;
        _movementLoopSource.outputAudioMixerGroup = group;
        _oneShotSource.outputAudioMixerGroup = group;
    }

    private AudioSource CreateSource(string name, bool loop, float minDistance, float maxDistance)
    {
        var go = new GameObject(name)
        {
            layer = gameObject.layer
        };
        // Passing false places the child at the controller's position, and it takes the
        // controller's layer.
        go.transform.SetParent(transform, false);

        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.volume = 0f;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        source.reverbZoneMix = 1f;
        source.priority = 96;
        return source;
    }
}
