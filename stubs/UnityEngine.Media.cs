// Stand-in for the Unity engine's navigation, audio and web-request parts (UnityEngine.dll): plain.
// The stand-in level is flat and walkable everywhere; agents walk straight to their destinations;
// audio sources keep what is set and play nothing; audio clips are read from local files.
using System;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        internal byte[] data;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public float volume { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float dopplerLevel { get; set; }
        public float reverbZoneMix { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; }

        /// <summary>
        /// isPlaying stays true until Stop here; in Unity it turns false when a non-looping clip
        /// ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;

        public void PlayOneShot(AudioClip clip, float volumeScale) => isPlaying |= clip != null;

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        internal UnityWebRequest(string uri) => url = uri;

        public string url { get; }
        public Result result { get; private set; }
        public string error { get; private set; }
        internal byte[] data;

        // Completes at once: the coroutine that yields the operation finds the request done.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                // Only file URLs yield data here; Unity's request also fetches over HTTP.
                data = File.ReadAllBytes(new Uri(url).LocalPath);
                result = data.Length > 0 ? Result.Success : Result.DataProcessingError;
                error = data.Length > 0 ? null : "The file holds no audio data.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }

            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() => data = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.result == UnityWebRequest.Result.Success
            ? new AudioClip { data = request.data }
            : throw new InvalidOperationException(request.error);
    }
}

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, HighQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// maxDistance and areaMask are ignored and every position is a hit; Unity returns false
        /// when no NavMesh lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3? _destination;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool autoTraverseOffMeshLink { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public bool isStopped { get; set; }
        public Vector3 velocity { get; private set; }
        public bool isOnNavMesh => enabled;
        public bool hasPath => _destination.HasValue;
        public Vector3 destination => _destination ?? transform.position;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _destination = null;
            return true;
        }

        public bool SetDestination(Vector3 target)
        {
            _destination = target;
            return true;
        }

        // Moved by the engine after every Update, as Unity's navigation does.
        internal void Move(float deltaTime)
        {
            velocity = Vector3.zero;
            if (isStopped || _destination is not { } destination)
            {
                return;
            }

            var toTarget = destination - transform.position;
            if (toTarget.magnitude <= stoppingDistance)
            {
                return;
            }

            // Full speed in a straight line from the first frame, with acceleration, angularSpeed
            // and radius unused; a Unity agent accelerates along a computed path.
            var step = Mathf.Min(speed * deltaTime, toTarget.magnitude - stoppingDistance);
            transform.position += toTarget.normalized * step;
            velocity = toTarget.normalized * (step / deltaTime);
        }
    }
}
