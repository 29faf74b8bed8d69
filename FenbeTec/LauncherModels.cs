/*
 * The plain data classes the launcher window passes around: server nodes, patch check results,
 * presence rows, saved accounts, chat lines and the background ember particles.
 */
using System.Collections.Generic;
using System.Windows.Shapes;

namespace FenbeTec
{
    /// <summary>
    /// One game server entry. Port, PingMs and DistanceKm are -1 while unknown.
    /// </summary>
    internal sealed class GameServerNode
    {
        public string NameTr, NameEn, FullName, CityName, FlagCode, StatusLevel, Host;
        public int Port = -1, PingMs = -1;
        public double Lat, Lon, DistanceKm = -1;
        public bool IsSeparator, IsNearest, IsDefault, PingMeasured;
    }

    internal sealed class PatchFileItem
    {
        public uint Id;
        public string Name, RelDir;
        public uint Size;
        public byte ToBePacked;
    }

    internal sealed class PatchCheckResult
    {
        public uint CurrentVersion, LatestVersion;
        public bool ServerOnline, UpToDate;
        public string Message, DlHost;
        public int DlPort;
        public List<PatchFileItem> Files = new List<PatchFileItem>();
    }

    internal sealed class PresenceRow
    {
        public string UserId, Status, Activity;
    }

    internal sealed class SavedAccount
    {
        public string Id, Pw;
    }

    /// <summary>
    /// One relay chat line. To is "*" for everyone, "#name" for a channel, else a user id.
    /// </summary>
    internal sealed class ChatLine
    {
        public int Id;
        public string From, To, Text, Time;
    }

    internal sealed class EmberParticle
    {
        public Ellipse Shape;
        public double X, Y, Vx, Vy, Phase;
    }
}
