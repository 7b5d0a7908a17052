// Stand-in for Photon PUN 2 (PhotonUnityNetworking.dll), the networking: plain. There is no network: a
// host does PUN's part by serializing a view's observed components on the master (Serialize) and reading
// that stream into the same view on a client's copy (Deserialize).
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(bool isMasterClient) => IsMasterClient = isMasterClient;

        public bool IsMasterClient { get; }
    }
}

namespace Photon.Pun
{
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) => Sender = sender;

        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        /// <summary>
        /// Settable here and true by default; in PUN it is read-only.
        /// </summary>
        public static bool IsMasterClient { get; set; } = true;
    }

    public sealed class PhotonStream
    {
        private readonly List<object> _data;
        private int _readIndex;

        public PhotonStream(bool write, IEnumerable<object> incomingData)
        {
            IsWriting = write;
            _data = incomingData.ToList();
        }

        public bool IsWriting { get; }

        public void SendNext(object obj) => _data.Add(obj);

        public object ReceiveNext() => _data[_readIndex++];

        public object[] ToArray() => _data.ToArray();
    }

    public class PhotonView : MonoBehaviour
    {
        public ViewSynchronization Synchronization;
        public List<Component> ObservedComponents;
        public int ViewID;

        /// <summary>
        /// Ignores Synchronization and runs whenever the host calls it; PUN serializes from its own
        /// send loop and skips views whose Synchronization is Off.
        /// </summary>
        public PhotonStream Serialize(PhotonMessageInfo info)
        {
            var stream = new PhotonStream(true, new object[0]);
            foreach (var observable in ObservedComponents.OfType<IPunObservable>())
            {
                observable.OnPhotonSerializeView(stream, info);
            }

            return stream;
        }

        public void Deserialize(PhotonStream written, PhotonMessageInfo info)
        {
            var stream = new PhotonStream(false, written.ToArray());
            foreach (var observable in ObservedComponents.OfType<IPunObservable>())
            {
                observable.OnPhotonSerializeView(stream, info);
            }
        }
    }
}
