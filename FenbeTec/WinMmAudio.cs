/*
 * The winmm.dll waveform audio calls behind the voice page: device counts and names for the
 * microphone and speaker pickers, and the waveIn/waveOut calls the mic test uses to record 16-bit
 * PCM into headers it keeps in unmanaged memory and to play it back. Every call returns the
 * MMRESULT, 0 on success. A device id of -1 is the wave mapper.
 */
using System;
using System.Runtime.InteropServices;

namespace FenbeTec
{
    /// <summary>
    /// Only the device counts, the name lookups and the open, record and play calls are public; the
    /// caps structs and their queries stay private, so callers get device names only through
    /// GetMicName and GetSpkName.
    /// </summary>
    internal static class WinMmAudio
    {
        /// <summary>
        /// Pack = 2 keeps the struct at 18 bytes with no trailing padding, the layout winmm
        /// expects; with default packing it would grow to 20 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            /// <summary>
            /// For PCM, nBlockAlign is nChannels * wBitsPerSample / 8 and nAvgBytesPerSec is
            /// nSamplesPerSec * nBlockAlign: 16-bit mono at 44100 Hz gives 2 and 88200.
            /// </summary>
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            /// <summary>
            /// cbSize is the count of extra format bytes after the struct, 0 for plain PCM.
            /// </summary>
            public ushort cbSize;
        }

        /// <summary>
        /// The driver sets bit 1 (WHDR_DONE) of dwFlags when it has finished with the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEHDR
        {
            /// <summary>
            /// lpData points at the unmanaged sample buffer, which must stay allocated from prepare
            /// until unprepare.
            /// </summary>
            public IntPtr lpData;
            public uint dwBufferLength;
            /// <summary>
            /// For waveIn the driver fills dwBytesRecorded with the bytes actually captured, which
            /// can be less than dwBufferLength.
            /// </summary>
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            /// <summary>
            /// The driver writes this field in unmanaged memory, so a managed copy of the struct
            /// sees a change only after it is read back from the header pointer.
            /// </summary>
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WAVEINCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            /// <summary>
            /// With the Unicode charset, ByValTStr and SizeConst 32 marshal the name as an inline
            /// array of 32 UTF-16 characters, as the W entry points lay it out.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint dwFormats;
            public ushort wChannels, wReserved1;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WAVEOUTCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint dwFormats;
            public ushort wChannels, wReserved1;
            /// <summary>
            /// dwSupport exists only in the output caps; it makes this struct larger than
            /// WAVEINCAPS, and the size passed must match the struct used.
            /// </summary>
            public uint dwSupport;
        }

        [DllImport("winmm.dll")] public static extern int waveInGetNumDevs();
        [DllImport("winmm.dll")] public static extern int waveOutGetNumDevs();
        /// <summary>
        /// The device id is pointer-sized in the API, hence IntPtr; the caller passes the size of
        /// the caps struct so the driver knows how much it may fill.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "waveInGetDevCapsW")] static extern int waveInGetDevCaps(IntPtr uDeviceID, ref WAVEINCAPS caps, int cbCaps);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "waveOutGetDevCapsW")] static extern int waveOutGetDevCaps(IntPtr uDeviceID, ref WAVEOUTCAPS caps, int cbCaps);

        [DllImport("winmm.dll")] public static extern int waveInOpen(out IntPtr hWaveIn, int uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);
        /// <summary>
        /// uSize is the byte size of WAVEHDR; a header must be prepared before it is queued and
        /// unprepared once the driver is done with it.
        /// </summary>
        [DllImport("winmm.dll")] public static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);
        [DllImport("winmm.dll")] public static extern int waveInAddBuffer(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);
        [DllImport("winmm.dll")] public static extern int waveInStart(IntPtr hWaveIn);
        [DllImport("winmm.dll")] public static extern int waveInStop(IntPtr hWaveIn);
        /// <summary>
        /// Reset stops input and marks every pending buffer done, so it comes before unprepare and
        /// close.
        /// </summary>
        [DllImport("winmm.dll")] public static extern int waveInReset(IntPtr hWaveIn);
        [DllImport("winmm.dll")] public static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);
        [DllImport("winmm.dll")] public static extern int waveInClose(IntPtr hWaveIn);

        [DllImport("winmm.dll")] public static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);
        [DllImport("winmm.dll")] public static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] public static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        /// <summary>
        /// Reset likewise returns every queued output buffer marked done, ending playback early.
        /// </summary>
        [DllImport("winmm.dll")] public static extern int waveOutReset(IntPtr hWaveOut);
        [DllImport("winmm.dll")] public static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] public static extern int waveOutClose(IntPtr hWaveOut);

        /// <summary>
        /// The product name the driver reports, or an empty string when the query fails.
        /// </summary>
        public static string GetMicName(int index)
        {
            var caps = new WAVEINCAPS();
            // A nonzero MMRESULT, such as an out-of-range index, gives "", and the catch also
            // gives "" when winmm.dll or the entry point cannot be loaded.
            try { return waveInGetDevCaps((IntPtr)index, ref caps, Marshal.SizeOf(typeof(WAVEINCAPS))) == 0 ? caps.szPname : ""; }
            catch { return ""; }
        }

        public static string GetSpkName(int index)
        {
            var caps = new WAVEOUTCAPS();
            try { return waveOutGetDevCaps((IntPtr)index, ref caps, Marshal.SizeOf(typeof(WAVEOUTCAPS))) == 0 ? caps.szPname : ""; }
            catch { return ""; }
        }
    }
}
