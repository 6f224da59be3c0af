/*
 * Keeps the favourite hosts and the recently visited sessions between games, as one JSON file in
 * the BepInEx config folder. Ids and times are stored as text and parsed on Load into the
 * JsonIgnore fields, and Load drops bad, zero, duplicate and expired entries. Toggle and Visit
 * change the lists in memory and set Dirty. Save writes the text forms back out, but only when a
 * caller invokes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace RoomHop
{
    /// <summary>
    /// Only Id, Name, Session and Bell go to the file. The JsonIgnore fields are filled at run
    /// time: SteamId is parsed from Id by Load or set by Toggle, and the rest are rebuilt each
    /// game.
    /// </summary>
    internal sealed class FavouriteHost
    {
        public string Id = "";
        public string Name = "";
        public string Session = "";

        // Whether the host opening a session gets a note.
        public bool Bell = true;

        [JsonIgnore] public ulong SteamId;
        [JsonIgnore] public bool ViaFriend;   // They're a Steam friend too, not only listed in a session.
        [JsonIgnore] public ulong Lobby;      // A session of theirs, by the last listing ours saw them in. 0 when not listed.
        [JsonIgnore] public SessionInfo Info; // That session, as the listing read it.
        [JsonIgnore] public bool Known;           // Heard of them online, at least once this game.
        [JsonIgnore] public bool AskedSteamForName; // One friend-name lookup per session, not one per repaint.
        [JsonIgnore] public string Label;
    }

    /// <summary>
    /// Lobby, Host and Seen hold as text what LobbyId, HostId and SeenUtc hold as values. Visit
    /// keeps Lobby and Host in step, and Save rewrites Seen from SeenUtc just before writing.
    /// </summary>
    internal sealed class RecentSession
    {
        public string Lobby = "";
        public string Name = "";   // Raw, as the lobby's data has it.
        public string Host = "";
        public string Seen = "";

        [JsonIgnore] public ulong LobbyId;
        [JsonIgnore] public ulong HostId;
        [JsonIgnore] public DateTime SeenUtc;
        [JsonIgnore] public string Styled;   // Name as shown, or null until it's been made.
    }

    /// <summary>
    /// What's saved between games.
    /// </summary>
    internal sealed class SavedFile
    {
        public int Version = 1;
        public List<FavouriteHost> Favourites = new List<FavouriteHost>();
        public List<RecentSession> Recent = new List<RecentSession>();
    }

    /// <summary>
    /// The window's remembered state, in the BepInEx config folder.
    /// </summary>
    internal sealed class Saved
    {
        /// <summary>
        /// Toggle refuses new favourites once 40 are listed. MaxRecent caps Recent in Visit, and
        /// RecentDays is the age limit applied only when loading.
        /// </summary>
        public const int MaxFavourites = 40;
        private const int MaxRecent = 12;
        private const int RecentDays = 7;

        public List<FavouriteHost> Favourites { get; private set; } = new List<FavouriteHost>();
        public List<RecentSession> Recent { get; private set; } = new List<RecentSession>();

        /// <summary>Marked when something changes that the next save has to write.</summary>
        public bool Dirty { get; set; }

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "RoomHop.json"); }
        }

        public void Load()
        {
            try
            {
                // A missing file leaves both lists empty. A read or parse failure is logged as a
                // warning, and any entries added before the failure are kept.
                if (!File.Exists(FilePath)) return;

                var file = JsonConvert.DeserializeObject<SavedFile>(File.ReadAllText(FilePath));
                if (file == null) return;

                // Null lists in the file count as empty. For favourites with the same SteamId, the
                // first one in the file wins and later ones are skipped.
                foreach (var favourite in file.Favourites ?? new List<FavouriteHost>())
                {
                    if (favourite == null || !ulong.TryParse(favourite.Id, out favourite.SteamId)) continue;
                    if (favourite.SteamId == 0) continue;
                    if (Favourites.Any(f => f.SteamId == favourite.SteamId)) continue;

                    favourite.Name = favourite.Name ?? "";
                    favourite.Session = favourite.Session ?? "";
                    Favourites.Add(favourite);
                }

                // Entries seen more than seven days before this load are skipped, so a visit eight
                // days old is gone after the next load and save.
                var cutoff = DateTime.UtcNow.AddDays(-RecentDays);
                foreach (var recent in file.Recent ?? new List<RecentSession>())
                {
                    if (recent == null || !ulong.TryParse(recent.Lobby, out recent.LobbyId) || recent.LobbyId == 0) continue;

                    // A Host that isn't a number leaves HostId at 0. A Seen that doesn't parse
                    // counts as seen now, so that entry survives this load's cutoff.
                    ulong.TryParse(recent.Host, out recent.HostId);
                    recent.Name = recent.Name ?? "";
                    // RoundtripKind reads back the "o" format Save writes, keeping a UTC time as
                    // UTC.
                    if (!DateTime.TryParse(recent.Seen, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out recent.SeenUtc))
                        recent.SeenUtc = DateTime.UtcNow;

                    if (recent.SeenUtc < cutoff) continue;
                    if (Recent.Any(r => r.LobbyId == recent.LobbyId)) continue;

                    Recent.Add(recent);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't read " + FilePath + ": " + e.Message); }
        }

        public void Save()
        {
            // Dirty is cleared before writing, so a failed save is not tried again until something
            // else marks it dirty.
            Dirty = false;
            try
            {
                foreach (var recent in Recent)
                    recent.Seen = recent.SeenUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

                var file = new SavedFile { Favourites = Favourites, Recent = Recent };
                // The new text goes to a .tmp file first, so a failed write leaves the old file as
                // it was; only the delete-then-move step has a moment with no file.
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(file, Formatting.Indented));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(temp, FilePath);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't save " + FilePath + ": " + e.Message); }
        }

        public FavouriteHost Find(ulong host)
        {
            // Host 0 never matches, even if a favourite somehow has SteamId 0.
            return host == 0 ? null : Favourites.FirstOrDefault(f => f.SteamId == host);
        }

        /// <summary>
        /// Toggle removes an existing favourite, or adds a new one with no Name yet. Null comes
        /// back both after a removal and when an add is refused, so callers can't tell those apart
        /// from the return value alone.
        /// </summary>
        public FavouriteHost Toggle(ulong host, string sessionName)
        {
            var existing = Find(host);
            if (existing != null)
            {
                Favourites.Remove(existing);
                Dirty = true;
                return null;
            }

            if (host == 0 || Favourites.Count >= MaxFavourites) return null;

            existing = new FavouriteHost { Id = host.ToString(System.Globalization.CultureInfo.InvariantCulture), SteamId = host, Session = sessionName ?? "" };
            Favourites.Add(existing);
            Dirty = true;
            return existing;
        }

        /// <summary>
        /// The visited session goes to the front of Recent. A new one is inserted there and the
        /// list is trimmed to 12 from the oldest end. Dirty is set for an add, a move or a changed
        /// name or host. The fresh SeenUtc alone does not set Dirty, so it is written only with the
        /// next save caused by another change.
        /// </summary>
        public void Visit(SessionInfo here)
        {
            var store = Recent.FirstOrDefault(r => r.LobbyId == here.Id);
            if (store == null)
            {
                store = new RecentSession { Lobby = here.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), LobbyId = here.Id };
                Recent.Insert(0, store);
                while (Recent.Count > MaxRecent) Recent.RemoveAt(Recent.Count - 1);
                Dirty = true;
            }
            else if (!ReferenceEquals(Recent[0], store))
            {
                Recent.Remove(store);
                Recent.Insert(0, store);
                Dirty = true;
            }

            if (store.Name != here.Name || store.HostId != here.Owner)
            {
                store.Name = here.Name;
                // Styled is cleared so the shown name is rebuilt from the new raw name.
                store.Styled = null;
                store.HostId = here.Owner;
                store.Host = here.Owner.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Dirty = true;
            }

            store.SeenUtc = DateTime.UtcNow;
        }
    }
}
