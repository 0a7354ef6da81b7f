// Stand-in for Unity.Netcode.Components / Transports.UTP (Netcode for GameObjects) and Unity.Collections fixed strings.
using System;
using System.Text;
using UnityEngine;

namespace Unity.Netcode.Components
{
    // Owner-authoritative: the owner sends its pose 20 times a second; elsewhere the pose comes from the wire and a
    // Rigidbody is kinematic, as NetworkRigidbody makes it.
    public class NetworkTransform : NetworkBehaviour
    {
        public bool Interpolate = true;
        [NonSerialized] float nextSend;
        [NonSerialized] Vector3 sentPos;
        [NonSerialized] Quaternion sentRot;
        [NonSerialized] bool authority = true;

        void LateUpdate()
        {
            var wire = Wire.Active;
            if (wire == null || !IsSpawned) return;
            if (authority != IsOwner)
            {
                authority = IsOwner;
                var rb = GetComponent<Rigidbody>();
                if (rb) rb.isKinematic = !authority;
            }
            if (!IsOwner || Time.unscaledTime < nextSend || transform.position == sentPos && transform.rotation == sentRot) return;
            nextSend = Time.unscaledTime + 0.05f;
            sentPos = transform.position; sentRot = transform.rotation;
            wire.Pose(this);
        }

        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.position = newPosition; transform.rotation = newRotation; transform.localScale = newScale;
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    // Sits on the NetworkManager's object; NetworkManager starts and stops through it.
    public class UnityTransport : MonoBehaviour
    {
        [Serializable] public struct ConnectionAddressData { public string Address; public ushort Port; public string ServerListenAddress; }
        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
            => ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };

        // TCP on the given address (loopback in practice). LORLARIA_PORT, when set, stands for the LAN port 7777,
        // so test runs and a running game don't take each other's port.
        ushort Port => ConnectionData.Port == 7777 && ushort.TryParse(Environment.GetEnvironmentVariable("LORLARIA_PORT"), out var p) ? p : ConnectionData.Port;
        internal bool StartServer(NetworkManager nm) =>
            Wire.Listen(nm, string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress, Port);
        internal bool StartClient(NetworkManager nm) { Wire.Connect(nm, ConnectionData.Address, Port); return true; }
        internal void Shutdown() => Wire.Active?.Stop();
    }
}

namespace Unity.Collections
{
    static class FixedText
    {
        // Keeps at most `max` UTF-8 bytes without splitting a character, as the fixed-size buffer would.
        internal static string Cap(string s, int max)
        {
            if (s == null || Encoding.UTF8.GetByteCount(s) <= max) return s;
            int n = s.Length;
            while (n > 0 && Encoding.UTF8.GetByteCount(s.AsSpan(0, n)) > max) n--;
            if (n > 0 && char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        readonly string s;
        public FixedString32Bytes(string source) { s = FixedText.Cap(source, 29); }
        public bool IsEmpty => string.IsNullOrEmpty(s);
        public override string ToString() => s ?? "";
        public bool Equals(FixedString32Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString32Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        readonly string s;
        public FixedString64Bytes(string source) { s = FixedText.Cap(source, 61); }
        public bool IsEmpty => string.IsNullOrEmpty(s);
        public override string ToString() => s ?? "";
        public bool Equals(FixedString64Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
    }
}
