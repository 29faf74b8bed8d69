/*
 * The archive key and the per-launch signature. The key is not built into the program: it is the
 * first line of Pk2Key.txt beside the launcher, which sits in the client folder.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;

namespace FenbeTec
{
    internal static class ZenvevexSecurity
    {
        /// <summary>The key of the client's .pk2 archives, from Pk2Key.txt; "" when it is missing.</summary>
        public static string GetPk2Key()
        {
            return UxInstallCipher.ReadSetting("Pk2Key.txt");
        }

        /// <summary>
        /// "payload:nonce": the launcher's process id and the launch time (Unix seconds) as hex,
        /// joined by "-", then 16 random bytes as hex, which also name the liveness event.
        /// </summary>
        public static string BuildLaunchSignature()
        {
            byte[] nonce = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            string payload = Process.GetCurrentProcess().Id.ToString("x") + "-" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString("x");
            return payload + ":" + BitConverter.ToString(nonce).Replace("-", "");
        }
    }
}
