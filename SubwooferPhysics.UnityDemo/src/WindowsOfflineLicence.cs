/*
 * Keeps an offline licence token tied to this device and checks it when asked. The constructor
 * hashes the service name, the machine's MachineGuid registry value, the user's domain and name,
 * and a random installation id kept in the vault into a device id, then loads any saved token
 * state. TryGet checks the stored token against a clock that cannot run backward within a session
 * and records the latest time seen. Accept checks a new token and replaces the state, and Clear
 * drops it. Any failure while constructing leaves Device null, so TryGet and Accept then fail.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    internal sealed class WindowsOfflineLicence
    {
        private readonly string service;
        private readonly string publicKey;
        private readonly string release;
        /// <summary>
        /// Saved token and the latest Unix second at which it passed; null when nothing usable is
        /// loaded.
        /// </summary>
        private State state;
        /// <summary>
        /// Together with elapsedAnchor this pairs a wall-clock second with Unity's realtime
        /// counter, so Now can move forward from a fixed point.
        /// </summary>
        private long observed;
        private double elapsedAnchor;
        /// <summary>
        /// Starts at 0, so the first successful TryGet always saves.
        /// </summary>
        private long lastPersist;

        [DllImport("advapi32.dll", EntryPoint = "RegGetValueW", CharSet = CharSet.Unicode)]
        private static extern int RegGetValue(
            IntPtr key, string subkey, string value, uint flags, out uint type,
            StringBuilder data, ref uint size);

        [Serializable]
        private sealed class State
        {
            public string token;
            public long lastSeen;
        }

        public string Device { get; private set; }

        private string Target { get { return service + "/offline-proof"; } }

        public WindowsOfflineLicence(string service, string publicKey, string release)
        {
            this.service = service;
            this.publicKey = publicKey;
            this.release = release;

            try
            {
                string installationTarget = service + "/offline-device";
                string installation;
                string proof;
                if (!WindowsAccountVault.Load(installationTarget, out proof, out installation))
                {
                    // Two GUIDs in "N" format give 64 hex characters; if saving fails, Device
                    // stays null.
                    installation = Guid.NewGuid().ToString("N") +
                        Guid.NewGuid().ToString("N");
                    if (!WindowsAccountVault.Save(installationTarget,
                                                  "installation", installation))
                        return;
                }

                StringBuilder machine = new StringBuilder(128);
                // The size is given in bytes: 128 chars × 2 = 256.
                uint size = (uint)(machine.Capacity * sizeof(char));
                uint type;
                // A nonzero result means the read failed, and Device stays null.
                if (RegGetValue(new IntPtr(unchecked((int)0x80000002)),
                                @"SOFTWARE\Microsoft\Cryptography", "MachineGuid",
                                0x00010002, out type, machine, ref size) != 0)
                    return;

                string identity = machine.ToString();
                using (SHA256 sha = SHA256.Create())
                {
                    if (String.IsNullOrEmpty(identity)) return;
                    // Lower-case hex of the SHA-256 digest with dashes removed gives 64
                    // characters.
                    Device = BitConverter.ToString(sha.ComputeHash(
                        Encoding.UTF8.GetBytes(service + "|" + identity + "|" +
                        Environment.UserDomainName + "\\" + Environment.UserName +
                        "|" + installation)))
                        .Replace("-", "").ToLowerInvariant();
                }

                // The second out value holds the State JSON.
                if (WindowsAccountVault.Load(Target, out proof, out installation))
                    state = JsonUtility.FromJson<State>(installation);
            }
            catch (Exception)
            {
                Device = null;
                state = null;
            }
            observed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            elapsedAnchor = Time.realtimeSinceStartupAsDouble;
        }

        private long Now
        {
            get
            {
                // Example: observed 1000 and 30 s on the Unity clock while the system clock reads
                // 900 gives Now = 1030.
                return Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                observed + (long)(Time.realtimeSinceStartupAsDouble -
                                                  elapsedAnchor));
            }
        }

        public bool TryGet(out OfflineLicenceProof proof)
        {
            proof = null;
            if (Device == null || state == null) return false;
            long now = Now;
            // Fails if the system clock reads more than 300 s earlier than lastSeen.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < state.lastSeen - 300L ||
                !OfflineLicenceProof.Verify(state.token, publicKey, service, release,
                                            Device, now, state.lastSeen, out proof))
                return false;

            // lastSeen only grows.
            state.lastSeen = Math.Max(now, state.lastSeen);
            // Saves only after lastSeen has moved 60 s or more since the last save; a failed save
            // withdraws the proof.
            if (state.lastSeen - lastPersist >= 60L && !Persist())
            {
                proof = null;
                return false;
            }
            return true;
        }

        public bool Accept(string token)
        {
            OfflineLicenceProof ignored;
            // Passes lastSeen 0 because a new token has no history; a rejected token also erases
            // the stored one.
            if (Device == null ||
                !OfflineLicenceProof.Verify(
                    token, publicKey, service, release, Device,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 0L, out ignored))
            {
                Clear();
                return false;
            }
            // Re-anchors the clock so Now starts from the moment of acceptance.
            observed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            elapsedAnchor = Time.realtimeSinceStartupAsDouble;
            state = new State { token = token, lastSeen = observed };
            return Persist();
        }

        private bool Persist()
        {
            if (state == null) return false;
            bool saved = WindowsAccountVault.Save(Target, "offline licence",
                                                   JsonUtility.ToJson(state));
            // lastPersist moves only on success, so the next TryGet tries the save again.
            if (saved) lastPersist = state.lastSeen;
            return saved;
        }

        public void Clear()
        {
            state = null;
            WindowsAccountVault.Clear(Target);
        }
    }
}
