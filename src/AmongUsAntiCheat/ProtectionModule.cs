/*
 * Host-side checks for a BepInEx plugin that judge incoming RPCs, network messages, kill requests,
 * room player counts, player names and chat lines; each check returns false to reject. Per-client
 * counters live in ClientStats entries in the concurrent Clients map, created lazily the first
 * time a client id is seen. The ban, whitelist and banned-name sets are shared and guarded by
 * BanLock. Most failed checks record a violation and then call TryBanOrKick, which kicks until the
 * count reaches MaxViolations and bans after that. Initialize must run first: it creates template
 * files, applies the JSON config and loads the lists, and WriteLogAsync mirrors every action to
 * the BepInEx log and a rotating text file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using Hazel;
using UnityEngine;
using InnerNet;

namespace AntiCheatPlugin
{
    public static class ProtectionModule
    {
        /// <summary>
        /// Switches that ApplyConfig overwrites from the JSON config; when a check's switch is off,
        /// its method returns true right after fetching or creating the client's stats, without
        /// touching any counters.
        /// </summary>
        public static bool EnableFriendCodeCheck = true;
        public static bool EnableNameCheck = true;
        public static bool EnableBannedNamesCheck = true;
        public static bool EnableRpcCheck = true;
        public static bool EnableMessageCheck = true;
        public static bool EnableKillCheck = true;
        public static bool EnableChatCheck = true;
        public static bool EnableRoomFreezeCheck = true;
        /// <summary>
        /// While false, IsBanned does not consult BannedIps, Ban adds nothing to it, and
        /// LoadBanListFromFile ignores the IP column of the ban file.
        /// </summary>
        public static bool BanByIp = false;
        /// <summary>
        /// Compared case-insensitively with the value GetModNameById returns; a match bypasses
        /// every per-client check and the heartbeat timeout. ApplyConfig replaces the whole list.
        /// </summary>
        public static List<string> NeutralMods = new List<string> { "AmongUsUnlocker" };
        /// <summary>
        /// A client may send RpcLimit RPCs inside RpcInterval. The interval is copied into each
        /// ClientStats window when the entry is created, so a later change only affects clients
        /// tracked afterwards.
        /// </summary>
        public static int RpcLimit = 5;
        public static TimeSpan RpcInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// TryBanOrKick bans once a client's count is at least this. With 3, the first two
        /// violating events kick and the third bans.
        /// </summary>
        public static int MaxViolations = 3;
        /// <summary>
        /// A message's declared length must lie in 1..MaxSingleMessageSize or it is treated as
        /// malformed.
        /// </summary>
        public static int MaxSingleMessageSize = 4096;
        /// <summary>
        /// 256 * 1024 = 262144 bytes, summed over each client's one-second byte window.
        /// </summary>
        public static long MaxBytesPerSecond = 256 * 1024;
        /// <summary>
        /// CheckHeartbeats treats a client as timed out after this much silence;
        /// CleanupDisconnectedClients drops entries idle for twice this long.
        /// </summary>
        public static TimeSpan HeartbeatTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Gates both loading the three list files at startup and rewriting BannedPlayers.txt after
        /// each ban.
        /// </summary>
        public static bool PersistBansToFile = true;
        /// <summary>
        /// Chat messages allowed per one-second chat window.
        /// </summary>
        public static int ChatLimit = 3;
        /// <summary>
        /// Measured with Vector2.Distance between the two players' transforms, in world units.
        /// </summary>
        public static float MaxKillDistance = 1.8f;
        /// <summary>
        /// Seconds; CheckKill multiplies by 1000 to compare against millisecond timestamps.
        /// </summary>
        public static float KillCooldown = 30f;
        /// <summary>
        /// Counted in UTF-16 code units (string.Length). It also caps the entries accepted from
        /// BannedNames.txt, using whatever value is set when that file loads.
        /// </summary>
        public static int MaxNameLength = 15;
        /// <summary>
        /// Every file path resolves under the game root's BepInEx folder: the log goes under logs,
        /// and the lists and JSON config go under config.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx", "logs", "AntiCheatLogs.txt");
        private static readonly string BanFilePath = Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx", "config", "BannedPlayers.txt");
        private static readonly string WhiteListFilePath = Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx", "config", "WhitelistedPlayers.txt");
        private static readonly string BannedNamesFilePath = Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx", "config", "BannedNames.txt");
        private static readonly string ConfigFilePath = Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx", "config", "AntiCheatConfig.json");
        /// <summary>
        /// Six to ten ASCII letters, '#', then exactly four digits. "ABCDEF#1234" matches;
        /// "ABC#1234" (three letters) and "ABCDEF#123" (three digits) do not. Used when loading the
        /// ban and whitelist files.
        /// </summary>
        public static readonly Regex FriendCodeRegex = new Regex(@"^[a-zA-Z]{6,10}#[0-9]{4}$");
        /// <summary>
        /// One or more ASCII letters, digits, underscores, hyphens or whitespace characters;
        /// accented letters, punctuation and symbols fail.
        /// </summary>
        public static readonly Regex NameRegex = new Regex(@"^[a-zA-Z0-9_\-\s]+$");
        /// <summary>
        /// Four dot-separated groups of one to three digits each; it tests the shape of the text
        /// only.
        /// </summary>
        public static readonly Regex IpRegex = new Regex(@"^(\d{1,3}\.){3}\d{1,3}$");
        /// <summary>
        /// Sentinel id. The module skips tracking, violations, bans and kicks for it, and
        /// ValidateMessage applies only a length check to it.
        /// </summary>
        public const int UnknownClientId = -2147483647;
        /// <summary>
        /// Keyed by client id. Check methods create entries through GetOrAdd, and the heartbeat
        /// sweep and cleanup remove them.
        /// </summary>
        public static readonly ConcurrentDictionary<int, ClientStats> Clients = new ConcurrentDictionary<int, ClientStats>();
        /// <summary>
        /// Plain HashSets using default ordinal, case-sensitive string comparison; the code in this
        /// class takes BanLock around every read and write.
        /// </summary>
        public static readonly HashSet<string> BannedPlayers = new HashSet<string>();
        public static readonly HashSet<string> BannedIps = new HashSet<string>();
        public static readonly HashSet<string> WhitelistedPlayers = new HashSet<string>();
        public static readonly HashSet<string> BannedNames = new HashSet<string>();
        /// <summary>
        /// A Monitor lock, which is reentrant, so Ban can call SaveBanListToFile while already
        /// holding it.
        /// </summary>
        public static readonly object BanLock = new object();
        /// <summary>
        /// Null until Initialize sets it, which is why every call goes through ?.
        /// </summary>
        private static ManualLogSource Logger;
        /// <summary>
        /// Single-slot semaphore that serializes log file rotation and appends across concurrent
        /// async writers. A plain lock cannot be held across the await inside.
        /// </summary>
        private static readonly SemaphoreSlim LogFileGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Per-client counters plus identity values captured once, when the entry is constructed;
        /// friend code, IP and mod name are not refreshed later.
        /// </summary>
        public class ClientStats
        {
            /// <summary>
            /// Sized from RpcInterval at construction; the byte and chat windows below are fixed at
            /// one second.
            /// </summary>
            public SlidingWindowCount RpcWindow;
            public SlidingWindowBytes ByteWindow = new SlidingWindowBytes(1000);
            public SlidingWindowCount ChatWindow = new SlidingWindowCount(1000);
            public string FriendCode;
            public string IpAddress;
            public string ModName;
            /// <summary>
            /// Kept as fields rather than properties so they can be passed by ref to
            /// Interlocked.Increment.
            /// </summary>
            public int Violations = 0;
            public int ConsecutiveMalformed = 0;
            /// <summary>
            /// UTC instant. While it lies in the future, OnRpcReceived rejects RPCs without
            /// counting them.
            /// </summary>
            public DateTime? TempBanUntil = null;
            /// <summary>
            /// Milliseconds from CurrentMs. RPC, message and chat checks refresh it with
            /// Interlocked.Exchange, and the heartbeat sweep compares against it.
            /// </summary>
            public long LastSeenMs = CurrentMs();
            /// <summary>
            /// Zero means no accepted kill yet. Because CurrentMs is far larger than the cooldown,
            /// the first cooldown test always passes.
            /// </summary>
            public long LastKillAttemptMs = 0;
            public ClientStats(int rpcWindowMs, string friendCode, string ipAddress, string modName)
            {
                RpcWindow = new SlidingWindowCount(rpcWindowMs);
                FriendCode = friendCode;
                IpAddress = ipAddress;
                ModName = modName;
                LastSeenMs = CurrentMs();
            }
        }

        /// <summary>
        /// Counts events whose timestamps lie within windowMs of the newest one; a private lock
        /// makes it usable from several threads.
        /// </summary>
        public class SlidingWindowCount
        {
            private readonly int windowMs;
            private readonly Queue<long> q = new Queue<long>();
            private readonly object locker = new object();
            public SlidingWindowCount(int windowMs) { this.windowMs = windowMs; }
            /// <summary>
            /// Records nowMs, evicts expired entries from the head and returns the count including
            /// this event. With windowMs 2000, events at 0, 300, 600, 900, 1200 and 1500 make the
            /// sixth call return 6. An entry exactly windowMs old is kept because eviction needs a
            /// strictly greater gap. Only the head is inspected, so timestamps are expected to be
            /// non-decreasing.
            /// </summary>
            public int AddAndGet(long nowMs)
            {
                lock (locker)
                {
                    q.Enqueue(nowMs);
                    while (q.Count > 0 && nowMs - q.Peek() > windowMs) q.Dequeue();
                    return q.Count;
                }
            }
            public void Clear() { lock (locker) q.Clear(); }
        }

        /// <summary>
        /// Keeps a running byte total alongside the queue, so reading the sum only costs the
        /// removal of expired entries.
        /// </summary>
        public class SlidingWindowBytes
        {
            private readonly int windowMs;
            private readonly Queue<(long ts, int bytes)> q = new Queue<(long, int)>();
            private readonly object locker = new object();
            private long sum = 0;
            public SlidingWindowBytes(int windowMs) { this.windowMs = windowMs; }
            /// <summary>
            /// Adds the bytes to both the queue and the total, then trims relative to the same
            /// timestamp.
            /// </summary>
            public void AddBytes(long nowMs, int bytes)
            {
                lock (locker)
                {
                    q.Enqueue((nowMs, bytes));
                    sum += bytes;
                    Trim(nowMs);
                }
            }
            /// <summary>
            /// Caller must already hold locker. Each expired entry's bytes are subtracted so the
            /// sum stays equal to the queue contents.
            /// </summary>
            private void Trim(long nowMs)
            {
                while (q.Count > 0 && nowMs - q.Peek().ts > windowMs)
                {
                    var t = q.Dequeue();
                    sum -= t.bytes;
                }
            }
            /// <summary>
            /// Trims against the current clock, so a read after a quiet period drops stale bytes
            /// even without a new AddBytes. For example, 4096 bytes added at t and read at t+1500
            /// with a 1000 ms window gives 0.
            /// </summary>
            public long Sum
            {
                get { lock (locker) { Trim(CurrentMs()); return sum; } }
            }
            public void Clear() { lock (locker) { q.Clear(); sum = 0; } }
        }

        public static bool IsUnknownClient(int id) => id == UnknownClientId;

        /// <summary>
        /// Order matters. Logger is set first so file creation can log, template files are created
        /// before the config is read, and LoadConfig runs before the lists because
        /// PersistBansToFile decides whether they load.
        /// </summary>
        public static void Initialize(ManualLogSource log)
        {
            Logger = log;
            InitializeFiles();
            LoadConfig();
            if (PersistBansToFile)
            {
                LoadBanListFromFile();
                LoadWhiteListFromFile();
                LoadBannedNamesFromFile();
            }
            // Discards any stats that might have been recorded under the sentinel id.
            Clients.TryRemove(UnknownClientId, out _);
            WriteLogAsync(Timestamp() + " ProtectionModule initialized.");
        }

        /// <summary>
        /// Null or empty names are never neutral; otherwise the whole NeutralMods list is scanned
        /// with OrdinalIgnoreCase equality.
        /// </summary>
        public static bool IsNeutralMod(string modName)
        {
            if (string.IsNullOrEmpty(modName)) return false;
            return NeutralMods.Any(m => modName.Equals(m, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The friend code is checked first. The IP counts only when BanByIp is on and the text has
        /// the IpRegex shape, so a null friend code with an IP such as "unknown" yields false.
        /// </summary>
        public static bool IsBanned(string friendCode, string ipAddress)
        {
            lock (BanLock)
            {
                if (!string.IsNullOrEmpty(friendCode) && BannedPlayers.Contains(friendCode)) return true;
                if (BanByIp && !string.IsNullOrEmpty(ipAddress) && IpRegex.IsMatch(ipAddress) && BannedIps.Contains(ipAddress)) return true;
                return false;
            }
        }

        /// <summary>
        /// An empty or null friend code is never whitelisted; the lookup itself runs under BanLock.
        /// </summary>
        public static bool IsWhitelisted(string friendCode)
        {
            if (string.IsNullOrEmpty(friendCode)) return false;
            lock (BanLock)
            {
                return WhitelistedPlayers.Contains(friendCode);
            }
        }

        /// <summary>
        /// Order of decisions: switch or neutral-mod bypass, ban (kick and reject), whitelist
        /// (accept), temporary ban (reject), then the sliding-window flood count.
        /// </summary>
        public static bool OnRpcReceived(int clientId)
        {
            // ConcurrentDictionary.GetOrAdd may run the factory more than once under contention,
            // but only one ClientStats is stored and returned.
            ClientStats c = Clients.GetOrAdd(clientId, id => new ClientStats(
                (int)RpcInterval.TotalMilliseconds,
                GetFriendCodeById(id),
                GetIpAddressById(id),
                GetModNameById(id)
            ));
            
            // Neutral-mod clients get a log line on every call, not just the first.
            if (!EnableRpcCheck || IsNeutralMod(c.ModName))
            {
                if (IsNeutralMod(c.ModName)) WriteLogAsync($"{Timestamp()} Bypassing RPC check for client {clientId}: Neutral mod {c.ModName}");
                return true;
            }
            // Exceptions from the steps below are logged and the RPC is accepted.
            try
            {
                // The ban check comes before the whitelist, so a friend code that is both banned
                // and whitelisted is still kicked.
                if (IsBanned(c.FriendCode, c.IpAddress))
                {
                    Logger?.LogWarning($"BANNED client {clientId} (FriendCode: {c.FriendCode}, IP: {c.IpAddress}) attempted RPC.");
                    TryKick(clientId, "Banned");
                    return false;
                }
                // Whitelisted clients return before LastSeenMs is refreshed. CheckHeartbeats skips
                // them, but CleanupDisconnectedClients can still drop their entry after twice the
                // timeout.
                if (IsWhitelisted(c.FriendCode)) return true;

                long now = CurrentMs();
                // Refreshed before the temporary-ban test, so a temporarily banned client that
                // keeps sending does not also hit the heartbeat timeout.
                Interlocked.Exchange(ref c.LastSeenMs, now);

                if (c.TempBanUntil.HasValue && c.TempBanUntil.Value > DateTime.UtcNow)
                {
                    Logger?.LogWarning($"Client {clientId} (FriendCode: {c.FriendCode}, IP: {c.IpAddress}) temporarily banned until {c.TempBanUntil.Value}.");
                    return false;
                }
                // The RPC is counted even when it turns out to be a flood. With limit 5 over 2000
                // ms, the sixth RPC inside two seconds and every further one while the count stays
                // above 5 each add a violation, so a sustained flood reaches MaxViolations
                // quickly.
                int cnt = c.RpcWindow.AddAndGet(now);
                if (cnt > RpcLimit)
                {
                    WriteLogAsync($"{Timestamp()} RPC flood detected client={clientId} FriendCode={c.FriendCode} IP={c.IpAddress} count={cnt} limit={RpcLimit}");
                    RegisterViolation(clientId, "RPC Flood");
                    TryBanOrKick(clientId, "RPC Flood");
                    return false;
                }
                return true;
            }
            catch (Exception ex) { Logger?.LogError($"OnRpcReceived error: {ex}"); return true; }
        }

        /// <summary>
        /// Judges a message by the length the reader reports. A null reader is rejected outright.
        /// </summary>
        public static bool ValidateMessage(int clientId, MessageReader reader)
        {
            if (reader == null) return false;
            // For the sentinel sender only the length bounds apply: no stats entry, no counters,
            // no kick. An exception while reading the length accepts the message.
            if (IsUnknownClient(clientId))
            {
                try
                {
                    int declaredLen = reader.Length;
                    if (declaredLen <= 0 || declaredLen > MaxSingleMessageSize) { WriteLogAsync($"{Timestamp()} Invalid declaredLen (unknown sender) len={declaredLen}"); return false; }
                    return true;
                }
                catch (Exception ex) { Logger?.LogError($"ValidateMessage(Unknown) error: {ex}"); return true; }
            }
            ClientStats c = Clients.GetOrAdd(clientId, id => new ClientStats(
                (int)RpcInterval.TotalMilliseconds,
                GetFriendCodeById(id),
                GetIpAddressById(id),
                GetModNameById(id)
            ));

            if (!EnableMessageCheck || IsNeutralMod(c.ModName))
            {
                 if (IsNeutralMod(c.ModName)) WriteLogAsync($"{Timestamp()} Bypassing message check for client {clientId}: Neutral mod {c.ModName}");
                 return true;
            }

            try
            {
                if (IsBanned(c.FriendCode, c.IpAddress)) { TryKick(clientId, "Banned"); return false; }
                if (IsWhitelisted(c.FriendCode)) return true;

                long now = CurrentMs();
                Interlocked.Exchange(ref c.LastSeenMs, now);

                // With the default 4096, a declared length of 0 or 5000 is malformed.
                int declaredLen = reader.Length;
                // RegisterMalformed adds a violation only from the second consecutive malformed
                // message, yet TryBanOrKick still kicks on the first one.
                if (declaredLen <= 0 || declaredLen > MaxSingleMessageSize) { WriteLogAsync($"{Timestamp()} Invalid declaredLen client={clientId} FriendCode={c.FriendCode} IP={c.IpAddress} len={declaredLen}"); RegisterMalformed(c, clientId); TryBanOrKick(clientId, "Malformed length"); return false; }
                // The bytes are added before the sum is tested, so the triggering message counts.
                // With 4096-byte messages, 64 in one second total 262144 and pass; a 65th makes
                // 266240 and exceeds the limit.
                c.ByteWindow.AddBytes(now, declaredLen);
                if (c.ByteWindow.Sum > MaxBytesPerSecond) { WriteLogAsync($"{Timestamp()} Bytes/sec exceeded client={clientId} FriendCode={c.FriendCode} IP={c.IpAddress} bytes={c.ByteWindow.Sum}"); RegisterViolation(clientId, "Bytes flood"); TryBanOrKick(clientId, "Bytes flood"); return false; }
                // A valid message resets the malformed streak, so only back-to-back bad messages
                // escalate.
                c.ConsecutiveMalformed = 0;
                return true;
            }
            catch (Exception ex) { Logger?.LogError($"ValidateMessage error: {ex}"); return true; }
        }

        /// <summary>
        /// Order of checks: ids, game state, cooldown, player lookup, distance, then role and
        /// target state. The cooldown timestamp is written only when every check passes.
        /// </summary>
        public static bool CheckKill(int clientId, int targetId)
        {
            ClientStats c = Clients.GetOrAdd(clientId, id => new ClientStats(
                (int)RpcInterval.TotalMilliseconds,
                GetFriendCodeById(id),
                GetIpAddressById(id),
                GetModNameById(id)
            ));

            if (!EnableKillCheck || IsNeutralMod(c.ModName))
            {
                 if (IsNeutralMod(c.ModName)) WriteLogAsync($"{Timestamp()} Bypassing kill check for client {clientId}: Neutral mod {c.ModName}");
                 return true;
            }

            try
            {
                if (IsBanned(c.FriendCode, c.IpAddress)) { TryKick(clientId, "Banned"); return false; }
                if (IsWhitelisted(c.FriendCode)) return true;

                // Negative ids and self-kills are rejected before any game state is read.
                if (clientId < 0 || targetId < 0 || clientId == targetId)
                {
                    RegisterViolation(clientId, "Kill exploit: Invalid IDs");
                    TryBanOrKick(clientId, "Kill exploit");
                    return false;
                }

                // Kills are accepted only while the client reports the Started state; any other
                // state counts as a violation.
                if (AmongUsClient.Instance.GameState != InnerNetClient.GameStates.Started)
                {
                    RegisterViolation(clientId, "Kill exploit: Invalid game state");
                    TryBanOrKick(clientId, "Kill during invalid state");
                    return false;
                }

                long now = CurrentMs();
                // With KillCooldown 30 the gap must reach 30000 ms. An attempt 12500 ms after the
                // last accepted kill is rejected and logged as 12.5s.
                if ((now - c.LastKillAttemptMs) < KillCooldown * 1000)
                {
                    RegisterViolation(clientId, $"Kill exploit: Cooldown violation ({((now - c.LastKillAttemptMs) / 1000.0f)}s)");
                    TryBanOrKick(clientId, "Kill cooldown violation");
                    return false;
                }

                PlayerControl killer = null;
                PlayerControl target = null;
                
                // Scans every PlayerControl once, matching PlayerId against both ids; if several
                // players share an id, the last one seen wins.
                var allPlayers = PlayerControl.AllPlayerControls.GetEnumerator();
                while (allPlayers.MoveNext())
                {
                    PlayerControl player = allPlayers.Current;
                    if (player.PlayerId == clientId) killer = player;
                    if (player.PlayerId == targetId) target = player;
                }

                if (killer != null && target != null)
                {
                    // Vector3 positions convert implicitly to Vector2, dropping z. Players at
                    // (0,0) and (1.5,1.2) are about 1.92 apart, which exceeds the default 1.8.
                    float distance = Vector2.Distance(killer.transform.position, target.transform.position);
                    if (distance > MaxKillDistance)
                    {
                        RegisterViolation(clientId, $"Kill exploit: Distance too far ({distance})");
                        TryBanOrKick(clientId, "Kill distance violation");
                        return false;
                    }

                    try
                    {
                        bool killerIsImpostor = false;
                        bool targetIsDead = false;
                        
                        // Data, IsImpostor and IsDead are read through reflection. Any failure is
                        // swallowed and leaves both flags false, which the test below treats as a
                        // non-impostor and rejects.
                        try 
                        {
                            var killerData = killer.GetType().GetProperty("Data")?.GetValue(killer);
                            if (killerData != null)
                            {
                                var impostorProp = killerData.GetType().GetProperty("IsImpostor");
                                if (impostorProp != null)
                                    killerIsImpostor = (bool)(impostorProp.GetValue(killerData) ?? false);
                            }
                            
                            var targetData = target.GetType().GetProperty("Data")?.GetValue(target);
                            if (targetData != null)
                            {
                                var deadProp = targetData.GetType().GetProperty("IsDead");
                                if (deadProp != null)
                                    targetIsDead = (bool)(deadProp.GetValue(targetData) ?? false);
                            }
                        }
                        catch { }
                        
                        // Rejects when the killer is not marked impostor or the target is already
                        // dead.
                        if (!killerIsImpostor || targetIsDead)
                        {
                            RegisterViolation(clientId, "Kill exploit: Invalid role or dead target");
                            TryBanOrKick(clientId, "Invalid kill action");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogError($"Error: {ex}");
                        RegisterViolation(clientId, "Kill exploit: Player not found");
                        TryBanOrKick(clientId, "Invalid kill target");
                        return false;
                    }

                    // The kill is logged before the cooldown timestamp is stored, so the next
                    // attempt is measured from this accepted one.
                    WriteLogAsync($"{Timestamp()} Kill attempt client={clientId} FriendCode={c.FriendCode} IP={c.IpAddress} target={targetId} posK={killer.transform.position} posT={target.transform.position} gameState={AmongUsClient.Instance.GameState}");
                    Interlocked.Exchange(ref c.LastKillAttemptMs, now);
                    return true;
                }
                else
                {
                    // Reached when either id matched no PlayerControl in the scan.
                    RegisterViolation(clientId, "Kill exploit: Player objects missing");
                    TryBanOrKick(clientId, "Invalid kill target");
                    return false;
                }
            }
            catch (Exception ex) { Logger?.LogError($"CheckKill error: {ex}"); return true; }
        }

        /// <summary>
        /// The reported player count must lie in 1..maxPlayersAllowed. With the default 15, counts
        /// of 0 or 16 are violations and 15 passes.
        /// </summary>
        public static bool CheckRoomFreeze(int clientId, int playerCount, int maxPlayersAllowed = 15)
        {
            ClientStats c = Clients.GetOrAdd(clientId, id => new ClientStats(
                (int)RpcInterval.TotalMilliseconds,
                GetFriendCodeById(id),
                GetIpAddressById(id),
                GetModNameById(id)
            ));

            if (!EnableRoomFreezeCheck || IsNeutralMod(c.ModName))
            {
                 if (IsNeutralMod(c.ModName)) WriteLogAsync($"{Timestamp()} Bypassing room freeze check for client {clientId}: Neutral mod {c.ModName}");
                 return true;
            }
            try
            {
                if (IsBanned(c.FriendCode, c.IpAddress)) { TryKick(clientId, "Banned"); return false; }
                if (IsWhitelisted(c.FriendCode)) return true;

                if (playerCount < 1 || playerCount > maxPlayersAllowed)
                {
                    RegisterViolation(clientId, "Room freeze attempt");
                    TryBanOrKick(clientId, "Room freeze attempt");
                    return false;
                }

                return true;
            }
            catch (Exception ex) { Logger?.LogError($"CheckRoomFreeze error: {ex}"); return true; }
        }

        /// <summary>
        /// Order: empty, length, per-character control or format test, NameRegex shape, then
        /// banned-name list; the first failure records its own reason and calls TryBanOrKick.
        /// </summary>
        public static bool ValidateName(int clientId, string name)
        {
            ClientStats c = Clients.GetOrAdd(clientId, id => new ClientStats(
                (int)RpcInterval.TotalMilliseconds,
                GetFriendCodeById(id),
                GetIpAddressById(id),
                GetModNameById(id)
            ));

            if (!EnableNameCheck || IsNeutralMod(c.ModName))
            {
                if (IsNeutralMod(c.ModName)) WriteLogAsync($"{Timestamp()} Bypassing name check for client {clientId}: Neutral mod {c.ModName}");
                return true;
            }

            try
            {
                if (IsBanned(c.FriendCode, c.IpAddress)) { TryKick(clientId, "Banned"); return false; }
                if (IsWhitelisted(c.FriendCode)) return true;

                if (string.IsNullOrEmpty(name)) { RegisterViolation(clientId, "Empty name"); TryBanOrKick(clientId, "Empty name"); return false; }
                // With MaxNameLength 15, a 16-character name fails here before any character is
                // inspected.
                if (name.Length > MaxNameLength) { RegisterViolation(clientId, "Name too long"); TryBanOrKick(clientId, "Name too long"); return false; }

                foreach (char ch in name)
                {
                    var uc = char.GetUnicodeCategory(ch);
                    // IsControl catches tab, newline and similar characters that the \s in
                    // NameRegex would otherwise admit.
                    if (char.IsControl(ch)) { RegisterViolation(clientId, "Name contains control chars"); TryBanOrKick(clientId, "Invalid name chars"); return false; }
                    // The Format category holds invisible characters such as zero-width spaces;
                    // NameRegex would also reject them, but this gives a more specific reason.
                    if (uc == UnicodeCategory.Format) { RegisterViolation(clientId, "Name contains zero-width/format chars"); TryBanOrKick(clientId, "Invalid name chars"); return false; }
                }

                if (!NameRegex.IsMatch(name)) { RegisterViolation(clientId, "Invalid name chars"); TryBanOrKick(clientId, "Invalid name chars"); return false; }
                // Runs only after the name has already passed the shape rules.
                if (IsNameBanned(name)) { RegisterViolation(clientId, "Banned name"); TryBanOrKick(clientId, "Banned name"); return false; }
                return true;
            }
            catch (Exception ex) { Logger?.LogError($"ValidateName error: {ex}"); return true; }
        }

        /// <summary>
        /// Trims the name, then does an exact, case-sensitive lookup, so "BadWord123 " matches an
        /// entry "BadWord123" but "badword123" does not. Returns false while the banned-names
        /// switch is off.
        /// </summary>
        public static bool IsNameBanned(string name)
        {
            if (!EnableBannedNamesCheck || string.IsNullOrEmpty(name)) return false;
            lock (BanLock)
            {
                return BannedNames.Contains(name.Trim());
            }
        }

        /// <summary>
        /// Uses the fixed one-second chat window: with ChatLimit 3, a fourth message inside one
        /// second is spam, and every later one while the count stays above 3 adds another
        /// violation.
        /// </summary>
        public static bool CheckChatSpam(int clientId)
        {
            ClientStats c = Clients.GetOrAdd(clientId, id => new ClientStats(
                (int)RpcInterval.TotalMilliseconds,
                GetFriendCodeById(id),
                GetIpAddressById(id),
                GetModNameById(id)
            ));

              if (!EnableChatCheck || IsNeutralMod(c.ModName))
              {
                  if (IsNeutralMod(c.ModName)) WriteLogAsync($"{Timestamp()} Bypassing chat check for client {clientId}: Neutral mod {c.ModName}");
                  return true;
              }

              try
              {
                  if (IsBanned(c.FriendCode, c.IpAddress)) { TryKick(clientId, "Banned"); return false; }
                  if (IsWhitelisted(c.FriendCode)) return true;

                  long now = CurrentMs();
                  Interlocked.Exchange(ref c.LastSeenMs, now);
                  int cnt = c.ChatWindow.AddAndGet(now);
                  if (cnt > ChatLimit)
                  {
                      WriteLogAsync($"{Timestamp()} Chat spam detected client={clientId} FriendCode={c.FriendCode} IP={c.IpAddress} count={cnt} limit={ChatLimit}");
                      RegisterViolation(clientId, "Chat spam");
                      TryBanOrKick(clientId, "Chat spam");
                      return false;
                  }
                  return true;
              }
              catch (Exception ex) { Logger?.LogError($"CheckChatSpam error: {ex}"); return true; }
          }


        /// <summary>
        /// Iterates a ToArray snapshot so entries can be removed during the loop. Whitelisted and
        /// neutral-mod clients are skipped. With a 30 s timeout, a client last seen 31000 ms ago
        /// gets a violation, a kick or ban, and its entry removed.
        /// </summary>
        public static void CheckHeartbeats()
        {
            try
            {
                long now = CurrentMs();
                foreach (var kv in Clients.ToArray())
                {
                    int id = kv.Key;
                    if (IsUnknownClient(id)) continue;
                    var stats = kv.Value;
                    if (IsWhitelisted(stats.FriendCode) || IsNeutralMod(stats.ModName)) continue;

                    if (now - stats.LastSeenMs > HeartbeatTimeout.TotalMilliseconds)
                    {
                        WriteLogAsync($"{Timestamp()} Heartbeat timeout client={id} FriendCode={stats.FriendCode} IP={stats.IpAddress}");
                        RegisterViolation(id, "Heartbeat timeout");
                        TryBanOrKick(id, "Heartbeat timeout");
                        // Removal comes after TryBanOrKick, which reads this entry through
                        // GetOrAdd instead of creating a fresh one.
                        Clients.TryRemove(id, out _);
                    }
                }
                // Second pass that drops long-idle entries, including whitelisted and neutral ones
                // that the loop above skipped.
                CleanupDisconnectedClients();
            }
            catch (Exception ex) { Logger?.LogError($"CheckHeartbeats error: {ex}"); }
        }

        /// <summary>
        /// Only counts and logs; callers pair it with TryBanOrKick. The increment is atomic, and
        /// the logged count is read afterwards.
        /// </summary>
        private static void RegisterViolation(int clientId, string reason)
        {
            if (IsUnknownClient(clientId)) return;
            try
            {
                var stats = Clients.GetOrAdd(clientId, id => new ClientStats(
                    (int)RpcInterval.TotalMilliseconds,
                    GetFriendCodeById(id),
                    GetIpAddressById(id),
                    GetModNameById(id)
                ));
                Interlocked.Increment(ref stats.Violations);
                WriteLogAsync($"{Timestamp()} Violation client={clientId} FriendCode={stats.FriendCode} IP={stats.IpAddress} Mod={stats.ModName ?? "none"} reason={reason} count={stats.Violations}");
            }
            catch (Exception ex) { Logger?.LogError($"RegisterViolation error: {ex}"); }
        }

        /// <summary>
        /// A streak counter: the first malformed message makes it 1 with no violation, and the
        /// second and each later one add a violation until a valid message resets it.
        /// </summary>
        private static void RegisterMalformed(ClientStats stats, int clientId)
        {
            try
            {
                Interlocked.Increment(ref stats.ConsecutiveMalformed);
                if (stats.ConsecutiveMalformed >= 2) { RegisterViolation(clientId, "Repeated malformed packets"); }
            }
            catch (Exception ex) { Logger?.LogError($"RegisterMalformed error for client {clientId}: {ex}"); }
        }

        /// <summary>
        /// Callers increment the violation count first, so the value read here includes the current
        /// offence. With MaxViolations 3, counts 1 and 2 kick and count 3 bans.
        /// </summary>
        public static void TryBanOrKick(int clientId, string reason)
        {
            if (IsUnknownClient(clientId)) return;
            var c = Clients.GetOrAdd(clientId, id => new ClientStats(
                (int)RpcInterval.TotalMilliseconds,
                GetFriendCodeById(id),
                GetIpAddressById(id),
                GetModNameById(id)
            ));
            if (c.Violations >= MaxViolations) { Ban(clientId, reason); }
            else { TryKick(clientId, reason); }
        }

        /// <summary>
        /// Records the ban only when the client has a friend code. Without one, nothing is stored,
        /// but the ban is still logged and the client kicked.
        /// </summary>
        public static void Ban(int clientId, string reason)
        {
            if (IsUnknownClient(clientId)) return;
            try
            {
                var stats = Clients.GetOrAdd(clientId, id => new ClientStats(
                    (int)RpcInterval.TotalMilliseconds,
                    GetFriendCodeById(id),
                    GetIpAddressById(id),
                    GetModNameById(id)
                ));
                if (!string.IsNullOrEmpty(stats.FriendCode))
                {
                    lock (BanLock)
                    {
                        if (!BannedPlayers.Contains(stats.FriendCode))
                        {
                            BannedPlayers.Add(stats.FriendCode);
                        }
                        if (BanByIp && !string.IsNullOrEmpty(stats.IpAddress) && IpRegex.IsMatch(stats.IpAddress))
                        {
                            BannedIps.Add(stats.IpAddress);
                        }
                        // The whole ban file is rewritten while BanLock is still held; the lock is
                        // reentrant, so the nested acquisition in SaveBanListToFile succeeds.
                        if (PersistBansToFile) SaveBanListToFile();
                    }
                }

                WriteLogAsync($"{Timestamp()} BANNED client={clientId} FriendCode={stats.FriendCode ?? "null"} IP={stats.IpAddress ?? "null"} Mod={stats.ModName ?? "none"} reason={reason}");
                TryKick(clientId, "Auto-banned: " + reason);
            }
            catch (Exception ex) { Logger?.LogError($"Ban error: {ex}"); }
        }

        /// <summary>
        /// Kicks only when FindClientById returns a client; otherwise it logs a warning. Errors are
        /// logged rather than thrown.
        /// </summary>
        public static void TryKick(int clientId, string reason)
        {
            if (IsUnknownClient(clientId)) return;
            try
            {
                var cd = AmongUsClient.Instance?.FindClientById(clientId);
                if (cd != null)
                {
                    AmongUsClient.Instance.KickPlayer(clientId, false);
                    // Stats are fetched after the kick for the log line, creating an entry if none
                    // exists.
                    var stats = Clients.GetOrAdd(clientId, id => new ClientStats(
                        (int)RpcInterval.TotalMilliseconds,
                        GetFriendCodeById(id),
                        GetIpAddressById(id),
                        GetModNameById(id)
                    ));
                    WriteLogAsync($"{Timestamp()} Kicked client {clientId} FriendCode={stats.FriendCode ?? "null"} IP={stats.IpAddress ?? "null"} Mod={stats.ModName ?? "none"} reason={reason}");
                }
                else
                {
                    Logger?.LogWarning($"TryKick: client not found {clientId}");
                }
            }
            catch (Exception ex) { Logger?.LogError($"Error kicking client {clientId}: {ex}"); Logger?.LogWarning($"Unable to kick client {clientId}."); }
        }

        /// <summary>
        /// Returns FriendCode and falls back to ProductUserId only when reading FriendCode throws;
        /// a FriendCode that is simply null is returned as null. Returns null when the client is
        /// not found.
        /// </summary>
        public static string GetFriendCodeById(int clientId)
        {
            try
            {
                var cd = AmongUsClient.Instance?.FindClientById(clientId);
                if (cd != null) 
                {
                    try { return cd.FriendCode; } catch { }
                    try { return cd.ProductUserId; } catch { }
                }
                return null;
            }
            catch (Exception ex) 
            { 
                Logger?.LogError($"GetFriendCodeById error for client {clientId}: {ex}"); 
                return null; 
            }
        }

        /// <summary>
        /// The value stored as a client's IP comes from PlatformData.PlatformName, or "unknown"
        /// when the client, its platform data or the name is missing or throws. "unknown" fails
        /// IpRegex, so IP banning ignores it.
        /// </summary>
        public static string GetIpAddressById(int clientId)
        {
            try
            {
                var cd = AmongUsClient.Instance?.FindClientById(clientId);
                if (cd != null)
                {
                    try
                    {
                        var platformData = cd.PlatformData;
                        if (platformData != null)
                        {
                            try { return platformData.PlatformName ?? "unknown"; } catch { }
                        }
                    }
                    catch { }
                }
                return "unknown";
            }
            catch (Exception ex) 
            { 
                Logger?.LogError($"GetIpAddressById error for client {clientId}: {ex}"); 
                return "unknown"; 
            }
        }

        /// <summary>
        /// Returns the client's PlayerName, or null if the client is not found or the lookup
        /// throws.
        /// </summary>
        public static string GetPlayerNameById(int clientId)
        {
            try
            {
                var cd = AmongUsClient.Instance?.FindClientById(clientId);
                return cd?.PlayerName;
            }
            catch (Exception ex) 
            { 
                Logger?.LogError($"GetPlayerNameById error for client {clientId}: {ex}"); 
                return null; 
            }
        }

        /// <summary>
        /// Returns the client's ProductUserId when it is non-empty, otherwise "none"; this is the
        /// value IsNeutralMod compares against NeutralMods.
        /// </summary>
        public static string GetModNameById(int clientId)
        {
            try
            {
                var cd = AmongUsClient.Instance?.FindClientById(clientId);
                if (cd != null)
                {
                    try { if (!string.IsNullOrEmpty(cd.ProductUserId)) return cd.ProductUserId; } catch { }
                }
                return "none";
            }
            catch (Exception ex) 
            { 
                Logger?.LogError($"GetModNameById error for client {clientId}: {ex}"); 
                return "none"; 
            }
        }

        /// <summary>
        /// Writes to the BepInEx log first, outside the gate, then appends to the file under
        /// LogFileGate. All failures are logged, never thrown.
        /// </summary>
        public static async Task WriteLogAsync(string line)
        {
            try
            {
                Logger?.LogInfo(line);
                await LogFileGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    string dir = Path.GetDirectoryName(LogFilePath);
                    // The directory is re-created if missing, so appends still work after the logs
                    // folder is deleted at runtime.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    if (File.Exists(LogFilePath))
                    {
                        var fi = new FileInfo(LogFilePath);
                        // 10 * 1024 * 1024 = 10485760 bytes. A larger file is renamed aside before
                        // the append, so this line starts a fresh file.
                        if (fi.Length > 10 * 1024 * 1024)
                        {
                            // The backup name comes from Timestamp, with ':' turned into '-' and
                            // the space into '_'. Two rotations in the same second collide, so the
                            // first Move fails and a GUID name is tried; if that also fails, the
                            // append continues on the large file.
                            string bak = LogFilePath + "." + Timestamp().Replace(":", "-").Replace(" ", "_") + ".bak";
                            try { File.Move(LogFilePath, bak); } catch { bak = LogFilePath + "." + Guid.NewGuid() + ".bak"; try { File.Move(LogFilePath, bak); } catch { } }
                        }
                    }
                    await File.AppendAllTextAsync(LogFilePath, line + Environment.NewLine).ConfigureAwait(false);
                }
                catch (Exception ex) { Logger?.LogError($"WriteLogAsync file error: {ex}"); }
                finally { LogFileGate.Release(); }
            }
            catch (Exception ex) { Logger?.LogError($"WriteLog failed: {ex}"); }
        }
        /// <summary>
        /// Synchronous wrapper that discards the returned task; WriteLogAsync catches its own
        /// exceptions.
        /// </summary>
        public static void WriteLog(string line) => WriteLogAsync(line);

        /// <summary>
        /// A missing file leaves the in-memory sets untouched. An existing file replaces both sets,
        /// read line by line as "FriendCode;IP", with blank lines and lines starting with '#'
        /// skipped.
        /// </summary>
        public static void LoadBanListFromFile()
        {
            try
            {
                lock (BanLock)
                {
                    if (!File.Exists(BanFilePath)) { WriteLogAsync(Timestamp() + " BanFile not found: " + BanFilePath); return; }
                    var lines = File.ReadAllLines(BanFilePath);
                    BannedPlayers.Clear();
                    BannedIps.Clear();
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var t = lines[i].Trim();
                        var lineNo = i + 1;
                        if (string.IsNullOrWhiteSpace(t) || t.StartsWith("#")) continue;
                        var parts = t.Split(';');
                        // Split always yields at least one part. "GHIJKL#5678;" gives an empty
                        // second part that fails IpRegex, and IPs are kept only if BanByIp is
                        // already on when the file loads.
                        if (parts.Length >= 1 && FriendCodeRegex.IsMatch(parts[0]))
                        {
                            BannedPlayers.Add(parts[0]);
                            if (parts.Length > 1 && BanByIp && IpRegex.IsMatch(parts[1]))
                            {
                                BannedIps.Add(parts[1]);
                            }
                        }
                        else
                        {
                            // Lines whose first field is not a friend code are reported with their
                            // 1-based line number and skipped.
                            Logger?.LogWarning($"Invalid format in BannedPlayers.txt (line {lineNo}): {t}");
                        }
                    }
                    WriteLogAsync($"{Timestamp()} Loaded {BannedPlayers.Count} banned FriendCodes and {BannedIps.Count} banned IPs.");
                }
            }
            catch (Exception ex) { Logger?.LogError($"LoadBanListFromFile failed: {ex}"); }
        }

        /// <summary>
        /// Same loading rules as the ban list, but the whole trimmed line must be a friend code,
        /// with no IP column.
        /// </summary>
        public static void LoadWhiteListFromFile()
        {
            try
            {
                lock (BanLock)
                {
                    if (!File.Exists(WhiteListFilePath)) { WriteLogAsync(Timestamp() + " WhiteList not found: " + WhiteListFilePath); return; }
                    var lines = File.ReadAllLines(WhiteListFilePath);
                    WhitelistedPlayers.Clear();
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var t = lines[i].Trim();
                        var lineNo = i + 1;
                        if (string.IsNullOrWhiteSpace(t) || t.StartsWith("#")) continue;
                        if (FriendCodeRegex.IsMatch(t)) WhitelistedPlayers.Add(t);
                        else Logger?.LogWarning($"Invalid FriendCode format in WhitelistedPlayers.txt (line {lineNo}): {t}");
                    }
                    WriteLogAsync($"{Timestamp()} Loaded {WhitelistedPlayers.Count} whitelisted FriendCodes.");
                }
            }
            catch (Exception ex) { Logger?.LogError($"LoadWhiteListFromFile failed: {ex}"); }
        }

        /// <summary>
        /// Entries must pass the same shape rules as player names and fit MaxNameLength as
        /// configured at load time, which is why Initialize applies the config before this runs.
        /// </summary>
        public static void LoadBannedNamesFromFile()
        {
            try
            {
                lock (BanLock)
                {
                    if (!File.Exists(BannedNamesFilePath)) { WriteLogAsync(Timestamp() + " BannedNames not found: " + BannedNamesFilePath); return; }
                    var lines = File.ReadAllLines(BannedNamesFilePath);
                    BannedNames.Clear();
                    for (int i = 0; i < lines.Length; i++)
                    {
                        var t = lines[i].Trim();
                        var lineNo = i + 1;
                        if (string.IsNullOrWhiteSpace(t) || t.StartsWith("#")) continue;
                        if (!string.IsNullOrEmpty(t) && t.Length <= MaxNameLength && NameRegex.IsMatch(t)) BannedNames.Add(t);
                        else Logger?.LogWarning($"Invalid name format in BannedNames.txt (line {lineNo}): {t}");
                    }
                    WriteLogAsync($"{Timestamp()} Loaded {BannedNames.Count} banned names.");
                }
            }
            catch (Exception ex) { Logger?.LogError($"LoadBannedNamesFromFile failed: {ex}"); }
        }

        /// <summary>
        /// Rebuilds the file from BannedPlayers. A code's IP comes from a currently tracked client
        /// with the same friend code; codes with no tracked client are written as "code;". The
        /// whole file is overwritten, so the template's '#' lines are not kept.
        /// </summary>
        public static void SaveBanListToFile()
        {
            try
            {
                lock (BanLock)
                {
                    List<string> lines = new List<string>();
                    foreach (var friendCode in BannedPlayers)
                    {
                        var client = Clients.Values.FirstOrDefault(c => c.FriendCode == friendCode);
                        var ip = client?.IpAddress ?? "";
                        if (BanByIp && !string.IsNullOrEmpty(ip) && IpRegex.IsMatch(ip))
                        {
                            lines.Add($"{friendCode};{ip}");
                        }
                        else
                        {
                            lines.Add($"{friendCode};");
                        }
                    }
                    string dir = Path.GetDirectoryName(BanFilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllLines(BanFilePath, lines);
                }
            }
            catch (Exception ex) { Logger?.LogError($"SaveBanListToFile failed: {ex}"); }
        }

        /// <summary>
        /// Writes one friend code per line, replacing the file's previous contents, including any
        /// '#' lines.
        /// </summary>
        public static void SaveWhiteListToFile()
        {
            try
            {
                lock (BanLock)
                {
                    string dir = Path.GetDirectoryName(WhiteListFilePath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllLines(WhiteListFilePath, WhitelistedPlayers.ToArray());
                }
            }
            catch (Exception ex) { Logger?.LogError($"SaveWhiteListToFile failed: {ex}"); }
        }

        /// <summary>
        /// Shape of AntiCheatConfig.json. System.Text.Json fills only the keys present and keeps
        /// these initializer defaults for the rest; the _comment_ strings are human-readable notes
        /// that round-trip through the file and that ApplyConfig ignores.
        /// </summary>
        [System.Serializable]
        private class Config
        {
            public string _comment_1 { get; set; } = "=== ОСНОВНЫЕ НАСТРОЙКИ ===";
            public bool EnableFriendCodeCheck { get; set; } = true;
            public string _comment_EnableFriendCodeCheck { get; set; } = "Проверять friend codes на валидность";
            public bool EnableNameCheck { get; set; } = true;
            public string _comment_EnableNameCheck { get; set; } = "Проверять имена игроков";
            public bool EnableBannedNamesCheck { get; set; } = true;
            public string _comment_EnableBannedNamesCheck { get; set; } = "Использовать список запрещенных имен";
            
            public string _comment_2 { get; set; } = "=== ЗАЩИТА ОТ АТАК ===";
            public bool EnableRpcCheck { get; set; } = true;
            public string _comment_EnableRpcCheck { get; set; } = "Защита от RPC флуда";
            public bool EnableMessageCheck { get; set; } = true;
            public string _comment_EnableMessageCheck { get; set; } = "Проверка сообщений на валидность";
            public bool EnableKillCheck { get; set; } = true;
            public string _comment_EnableKillCheck { get; set; } = "Защита от читерских убийств";
            public bool EnableChatCheck { get; set; } = true;
            public string _comment_EnableChatCheck { get; set; } = "Защита от спама в чате";
            public bool EnableRoomFreezeCheck { get; set; } = true;
            public string _comment_EnableRoomFreezeCheck { get; set; } = "Защита от заморозки комнаты";
            
            public string _comment_3 { get; set; } = "=== ЛИМИТЫ И ИНТЕРВАЛЫ ===";
            public int RpcLimit { get; set; } = 5;
            public string _comment_RpcLimit { get; set; } = "Максимум RPC запросов за интервал";
            /// <summary>
            /// Seconds as a float; ApplyConfig turns this into the RpcInterval TimeSpan.
            /// </summary>
            public float RpcIntervalSeconds { get; set; } = 2.0f;
            public string _comment_RpcIntervalSeconds { get; set; } = "Интервал проверки RPC в секундах";
            public int MaxSingleMessageSize { get; set; } = 4096;
            public string _comment_MaxSingleMessageSize { get; set; } = "Максимальный размер одного сообщения в байтах";
            public long MaxBytesPerSecond { get; set; } = 262144;
            public string _comment_MaxBytesPerSecond { get; set; } = "Максимум байт в секунду от одного клиента";
            public int ChatLimit { get; set; } = 3;
            public string _comment_ChatLimit { get; set; } = "Максимум сообщений в чате за секунду";
            
            public string _comment_4 { get; set; } = "=== ПАРАМЕТРЫ БАНОВ ===";
            public int MaxViolations { get; set; } = 3;
            public string _comment_MaxViolations { get; set; } = "Количество нарушений до автобана";
            public bool BanByIp { get; set; } = false;
            public string _comment_BanByIp { get; set; } = "Банить по IP адресу (экспериментально)";
            public bool PersistBansToFile { get; set; } = true;
            public string _comment_PersistBansToFile { get; set; } = "Сохранять список банов в файл";
            public float HeartbeatTimeoutSeconds { get; set; } = 30.0f;
            public string _comment_HeartbeatTimeoutSeconds { get; set; } = "Таймаут неактивности клиента в секундах";
            
            public string _comment_5 { get; set; } = "=== ИГРОВЫЕ ПАРАМЕТРЫ ===";
            public float MaxKillDistance { get; set; } = 1.8f;
            public string _comment_MaxKillDistance { get; set; } = "Максимальная дистанция для убийства";
            public float KillCooldown { get; set; } = 30.0f;
            public string _comment_KillCooldown { get; set; } = "Минимальный кулдаун между убийствами в секундах";
            public int MaxNameLength { get; set; } = 15;
            public string _comment_MaxNameLength { get; set; } = "Максимальная длина имени игрока";
            
            public string _comment_6 { get; set; } = "=== РАЗРЕШЕННЫЕ МОДЫ ===";
            /// <summary>
            /// Copied into a List by ApplyConfig; a null array falls back to the default list,
            /// while an empty array stays empty.
            /// </summary>
            public string[] NeutralMods { get; set; } = new string[] { "AmongUsUnlocker" };
            public string _comment_NeutralMods { get; set; } = "Список модов которые не проверяются античитом";
        }

        /// <summary>
        /// Four outcomes: a missing or zero-length file, a whitespace-only file or unparsable JSON
        /// are each replaced on disk by the defaults and applied; valid JSON is applied as read.
        /// </summary>
        public static void LoadConfig()
        {
            try
            {
                string configDir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
                    Directory.CreateDirectory(configDir);

                if (!File.Exists(ConfigFilePath) || new FileInfo(ConfigFilePath).Length == 0)
                {
                    Config defaultConfig = new Config();
                    File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(defaultConfig, new JsonSerializerOptions { WriteIndented = true }));
                    WriteLogAsync(Timestamp() + " Default config created at " + ConfigFilePath);
                    ApplyConfig(defaultConfig);
                    return;
                }

                var txt = File.ReadAllText(ConfigFilePath);
                if (string.IsNullOrWhiteSpace(txt))
                {
                    Config defaultConfig = new Config();
                    File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(defaultConfig, new JsonSerializerOptions { WriteIndented = true }));
                    ApplyConfig(defaultConfig);
                    WriteLogAsync(Timestamp() + " Empty config fixed at " + ConfigFilePath);
                    return;
                }

                Config config;
                // A parse failure, such as a string where a number is expected, is caught here.
                // The file is then overwritten with defaults and its previous content is lost.
                try { config = JsonSerializer.Deserialize<Config>(txt); }
                catch (Exception) { config = null; }

                if (config == null)
                {
                    config = new Config();
                    File.WriteAllText(ConfigFilePath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
                    WriteLogAsync(Timestamp() + " Invalid config replaced with defaults at " + ConfigFilePath);
                }

                ApplyConfig(config);
                WriteLogAsync(Timestamp() + " Config loaded.");
            }
            catch (Exception ex) 
            { 
                // On an outer error nothing is applied, so the static fields keep their current
                // values, which are the field initializers on a first run.
                Logger?.LogError($"LoadConfig failed: {ex}");
                WriteLogAsync(Timestamp() + " Using default config due to error.");
            }
        }

        /// <summary>
        /// Public counterpart of RegisterViolation with the same counting and logging; it does not
        /// kick or ban by itself.
        /// </summary>
        public static void RegisterViolationPublic(int clientId, string reason)
        {
            if (IsUnknownClient(clientId)) return;
            try
            {
                var stats = Clients.GetOrAdd(clientId, id => new ClientStats(
                    (int)RpcInterval.TotalMilliseconds,
                    GetFriendCodeById(id),
                    GetIpAddressById(id),
                    GetModNameById(id)
                ));
                Interlocked.Increment(ref stats.Violations);
                WriteLogAsync($"{Timestamp()} Violation client={clientId} " +
                    $"FriendCode={stats.FriendCode} " +
                    $"IP={stats.IpAddress} " +
                    $"Mod={stats.ModName ?? "none"} " +
                    $"reason={reason} " +
                    $"count={stats.Violations}");
            }
            catch (Exception ex) 
            { 
                Logger?.LogError($"RegisterViolationPublic error: {ex}"); 
            }
        }

        /// <summary>
        /// Booleans are copied as given; each numeric value that is zero or negative falls back to
        /// its default. For example, RpcLimit 0 becomes 5 and KillCooldown -1 becomes 30.
        /// </summary>
        private static void ApplyConfig(Config config)
        {
            if (config == null) config = new Config();
            
            EnableFriendCodeCheck = config.EnableFriendCodeCheck;
            EnableNameCheck = config.EnableNameCheck;
            EnableBannedNamesCheck = config.EnableBannedNamesCheck;
            EnableRpcCheck = config.EnableRpcCheck;
            EnableMessageCheck = config.EnableMessageCheck;
            EnableKillCheck = config.EnableKillCheck;
            EnableChatCheck = config.EnableChatCheck;
            EnableRoomFreezeCheck = config.EnableRoomFreezeCheck;
            BanByIp = config.BanByIp;
            
            NeutralMods = config.NeutralMods?.ToList() ?? new List<string> { "AmongUsUnlocker" };
            RpcLimit = config.RpcLimit > 0 ? config.RpcLimit : 5;
            // Existing ClientStats keep the window length they were built with; only entries
            // created afterwards see the new interval.
            RpcInterval = TimeSpan.FromSeconds(config.RpcIntervalSeconds > 0 ? config.RpcIntervalSeconds : 2.0);
            MaxViolations = config.MaxViolations > 0 ? config.MaxViolations : 3;
            MaxSingleMessageSize = config.MaxSingleMessageSize > 0 ? config.MaxSingleMessageSize : 4096;
            MaxBytesPerSecond = config.MaxBytesPerSecond > 0 ? config.MaxBytesPerSecond : 262144;
            HeartbeatTimeout = TimeSpan.FromSeconds(config.HeartbeatTimeoutSeconds > 0 ? config.HeartbeatTimeoutSeconds : 30.0);
            PersistBansToFile = config.PersistBansToFile;
            ChatLimit = config.ChatLimit > 0 ? config.ChatLimit : 3;
            MaxKillDistance = config.MaxKillDistance > 0 ? config.MaxKillDistance : 1.8f;
            KillCooldown = config.KillCooldown > 0 ? config.KillCooldown : 30f;
            MaxNameLength = config.MaxNameLength > 0 ? config.MaxNameLength : 15;
        }

        /// <summary>
        /// Removes entries idle for more than twice HeartbeatTimeout (60000 ms with the default 30
        /// s), without recording violations and without exempting whitelisted or neutral clients.
        /// </summary>
        private static void CleanupDisconnectedClients()
        {
            long now = CurrentMs();
            foreach (var kv in Clients.ToArray())
            {
                if (now - kv.Value.LastSeenMs > HeartbeatTimeout.TotalMilliseconds * 2)
                {
                    Clients.TryRemove(kv.Key, out _);
                }
            }
        }

        /// <summary>
        /// Local time at one-second resolution; used as the prefix of log lines and in backup file
        /// names.
        /// </summary>
        public static string Timestamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// Milliseconds since DateTime.MinValue in UTC, so sliding windows and timeouts do not jump
        /// when local time shifts for daylight saving.
        /// </summary>
        public static long CurrentMs() => DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

        /// <summary>
        /// Errors are logged instead of thrown, so InitializeFiles continues with the next step.
        /// </summary>
        private static void CreateDirectoryIfNotExists(string directoryPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                    Logger?.LogInfo($"Created directory: {directoryPath}");
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to create directory {directoryPath}: {ex}");
            }
        }

        /// <summary>
        /// Written only when the file is missing. Its lines start with '#' or are blank, so the
        /// loader skips every one of them.
        /// </summary>
        private static void CreateBanFileIfNotExists()
        {
            try
            {
                if (!File.Exists(BanFilePath))
                {
                    var lines = new[] {
                        "# Banned Players File",
                        "# Format: FriendCode;IpAddress (IP is optional)",
                        "# Example: ABCDEF#1234;192.168.1.1",
                        "# Example: GHIJKL#5678;",
                        ""
                    };
                    File.WriteAllLines(BanFilePath, lines);
                    WriteLogAsync($"{Timestamp()} Created BanFile with examples at {BanFilePath}");
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to create BanFile: {ex}");
            }
        }

        /// <summary>
        /// Same approach as the ban template: comment and blank lines only, so a fresh whitelist
        /// loads as empty.
        /// </summary>
        private static void CreateWhitelistFileIfNotExists()
        {
            try
            {
                if (!File.Exists(WhiteListFilePath))
                {
                    var lines = new[] {
                        "# Whitelisted Players File",
                        "# Format: One FriendCode per line",
                        "# Example: ABCDEF#1234",
                        "# Whitelisted players bypass all anticheat checks",
                        ""
                    };
                    File.WriteAllLines(WhiteListFilePath, lines);
                    WriteLogAsync($"{Timestamp()} Created WhitelistFile with examples at {WhiteListFilePath}");
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to create WhitelistFile: {ex}");
            }
        }

        /// <summary>
        /// Same approach again: a fresh banned-names file yields an empty set.
        /// </summary>
        private static void CreateBannedNamesFileIfNotExists()
        {
            try
            {
                if (!File.Exists(BannedNamesFilePath))
                {
                    var lines = new[] {
                        "# Banned Names File",
                        "# Format: One name per line",
                        "# Example: BadWord123",
                        "# Names listed here will be blocked",
                        ""
                    };
                    File.WriteAllLines(BannedNamesFilePath, lines);
                    WriteLogAsync($"{Timestamp()} Created BannedNamesFile with examples at {BannedNamesFilePath}");
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to create BannedNamesFile: {ex}");
            }
        }

        /// <summary>
        /// Writes a fixed help text in UTF-8 next to the JSON config, only when the README does not
        /// exist yet; an existing file is left as is.
        /// </summary>
        private static void CreateConfigReadmeIfNotExists()
        {
            try
            {
                string configDir = Path.GetDirectoryName(ConfigFilePath);
                string readmePath = Path.Combine(configDir, "AntiCheatConfig.README.txt");
                
                if (!File.Exists(readmePath))
                {
                    string readmeContent = @"================================
        AMONG US ANTICHEAT - КОНФИГУРАЦИЯ
        ================================

        Этот файл содержит подробное описание всех параметров конфига AntiCheatConfig.json

        === ОСНОВНЫЕ НАСТРОЙКИ ===

        EnableFriendCodeCheck (bool, по умолчанию: true)
        Проверять валидность friend codes игроков при подключении.
        Рекомендуется: true

        EnableNameCheck (bool, по умолчанию: true)
        Проверять имена игроков на валидность (длина, допустимые символы).
        Рекомендуется: true

        EnableBannedNamesCheck (bool, по умолчанию: true)
        Использовать список запрещенных имен из файла BannedNames.txt.
        Рекомендуется: true

        === ЗАЩИТА ОТ АТАК ===

        EnableRpcCheck (bool, по умолчанию: true)
        Защита от RPC флуда - ограничивает количество RPC запросов от клиента.
        Рекомендуется: true

        EnableMessageCheck (bool, по умолчанию: true)
        Проверка входящих сообщений на валидность структуры и размера.
        Рекомендуется: true

        EnableKillCheck (bool, по умолчанию: true)
        Защита от читерских убийств (проверка дистанции, роли, кулдауна).
        Рекомендуется: true

        EnableChatCheck (bool, по умолчанию: true)
        Защита от спама в чате - ограничивает частоту сообщений.
        Рекомендуется: true

        EnableRoomFreezeCheck (bool, по умолчанию: true)
        Защита от попыток заморозить комнату через некорректное количество игроков.
        Рекомендуется: true

        === ЛИМИТЫ И ИНТЕРВАЛЫ ===

        RpcLimit (int, по умолчанию: 5)
        Максимальное количество RPC запросов за RpcIntervalSeconds.
        Если превышено - засчитывается нарушение.
        Рекомендуемый диапазон: 3-10

        RpcIntervalSeconds (float, по умолчанию: 2.0)
        Временное окно в секундах для подсчета RPC запросов.
        Меньше значение = строже проверка.
        Рекомендуемый диапазон: 1.0-5.0

        MaxSingleMessageSize (int, по умолчанию: 4096)
        Максимальный размер одного сообщения в байтах.
        Сообщения больше этого размера блокируются.
        Рекомендуемый диапазон: 2048-8192

        MaxBytesPerSecond (long, по умолчанию: 262144)
        Максимальное количество байт в секунду от одного клиента.
        Защита от DoS атак через большие сообщения.
        262144 = 256 KB/s
        Рекомендуемый диапазон: 131072-524288 (128-512 KB/s)

        ChatLimit (int, по умолчанию: 3)
        Максимум сообщений в чате за одну секунду.
        Рекомендуемый диапазон: 2-5

        === ПАРАМЕТРЫ БАНОВ ===

        MaxViolations (int, по умолчанию: 3)
        Количество нарушений до автоматического бана.
        После достижения этого числа игрок банится навсегда.
        Рекомендуемый диапазон: 2-5

        BanByIp (bool, по умолчанию: false)
        Банить игроков по IP адресу в дополнение к friend code.
        ВНИМАНИЕ: Требует правильной настройки получения IP!
        Рекомендуется: false (пока не реализовано полностью)

        PersistBansToFile (bool, по умолчанию: true)
        Сохранять список забаненных игроков в файл BannedPlayers.txt.
        Если false - баны действуют только до перезапуска сервера.
        Рекомендуется: true

        HeartbeatTimeoutSeconds (float, по умолчанию: 30.0)
        Время в секундах без активности клиента до засчитывания нарушения.
        Защита от зависших подключений.
        Рекомендуемый диапазон: 20.0-60.0

        === ИГРОВЫЕ ПАРАМЕТРЫ ===

        MaxKillDistance (float, по умолчанию: 1.8)
        Максимальная дистанция между убийцей и жертвой в игровых единицах.
        Стандартная дистанция убийства в Among Us ≈ 1.0-1.8
        Рекомендуемый диапазон: 1.5-2.5

        KillCooldown (float, по умолчанию: 30.0)
        Минимальное время в секундах между убийствами одного игрока.
        Должно совпадать с настройками игры.
        Рекомендуемый диапазон: 10.0-45.0

        MaxNameLength (int, по умолчанию: 15)
        Максимальная длина имени игрока в символах.
        Стандартный лимит Among Us = 10-15
        Рекомендуемый диапазон: 10-20

        === РАЗРЕШЕННЫЕ МОДЫ ===

        NeutralMods (string[], по умолчанию: [""AmongUsUnlocker""])
        Список названий модов которые НЕ проверяются античитом.
        Используется для косметических модов или модов не влияющих на геймплей.
        Формат: [""ModName1"", ""ModName2"", ""ModName3""]
        
        Примеры нейтральных модов:
        - AmongUsUnlocker (разблокировка косметики)
        - BetterCrewLink (голосовой чат)
        - ToU (Town of Us - если хост использует)

        === ФАЙЛЫ КОНФИГУРАЦИИ ===

        BannedPlayers.txt
        Список забаненных игроков. Формат: FriendCode;IP

        WhitelistedPlayers.txt
        Белый список доверенных игроков (пропускают все проверки).

        BannedNames.txt
        Список запрещенных имен игроков.

        AntiCheatLogs.txt
        Лог всех действий античита (в папке logs).

        === РЕКОМЕНДАЦИИ ===

        Для публичных серверов:
        - MaxViolations: 3
        - RpcLimit: 5
        - ChatLimit: 3
        - BanByIp: false

        Для приватных серверов с друзьями:
        - MaxViolations: 5
        - RpcLimit: 10
        - Добавьте друзей в WhitelistedPlayers.txt

        Для строгого античита:
        - MaxViolations: 2
        - RpcLimit: 3
        - ChatLimit: 2
        - KillCooldown: совпадает с настройками игры

        === ПОДДЕРЖКА ===

        При проблемах проверьте лог: BepInEx/logs/AntiCheatLogs.txt
        Там будут записаны все срабатывания античита с подробностями.

        ================================";
                    File.WriteAllText(readmePath, readmeContent, System.Text.Encoding.UTF8);
                    WriteLogAsync($"{Timestamp()} Created config README at {readmePath}");
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to create config README: {ex}");
            }
        }

        /// <summary>
        /// Directories come first so the template writes that follow can succeed. Each helper
        /// catches its own errors, so one failure does not stop the others.
        /// </summary>
        private static void InitializeFiles()
        {
            try
            {
                CreateDirectoryIfNotExists(Path.GetDirectoryName(ConfigFilePath));
                CreateDirectoryIfNotExists(Path.GetDirectoryName(LogFilePath));
                CreateBanFileIfNotExists();
                CreateWhitelistFileIfNotExists();
                CreateBannedNamesFileIfNotExists();
                CreateConfigReadmeIfNotExists();
                Logger?.LogInfo("File initialization completed");
            }
            catch (Exception ex)
            {
                Logger?.LogError($"InitializeFiles failed: {ex}");
            }
        }
    }
}
