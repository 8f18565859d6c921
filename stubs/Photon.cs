// Stand-in for Photon PUN (Photon.Pun): PhotonView with ViewID and Find, and RPC calls that run
// the named [PunRPC] method on this one client for the targets that include it (there are no
// other clients here). PhotonNetwork.InRoom makes the game stand-in report a multiplayer run.
using System;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)] public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public static class PhotonNetwork
    {
        public static bool InRoom;
        public static bool IsMasterClient = true;
    }

    public class PhotonView : MonoBehaviour
    {
        static int lastId;
        [NonSerialized] int viewId;
        public int ViewID { get { if (viewId == 0) viewId = ++lastId; return viewId; } set => viewId = value; }

        public static PhotonView Find(int id)
        {
            foreach (var v in FindObjectsOfType<PhotonView>()) if (v.ViewID == id) return v;
            return null;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            if (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            parameters = parameters ?? new object[0];
            foreach (var c in GetComponents<MonoBehaviour>())
                foreach (var m in c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == methodName && m.GetCustomAttribute<PunRPC>() != null && m.GetParameters().Length == parameters.Length)
                    {
                        m.Invoke(c, parameters);
                        return;
                    }
            throw new MissingMethodException("PhotonView with ID " + ViewID + " has no RPC method named " + methodName);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        [NonSerialized] PhotonView view;
        public PhotonView photonView { get { if (view == null) view = GetComponent<PhotonView>(); return view; } }
    }
}
