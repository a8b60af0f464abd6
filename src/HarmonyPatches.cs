/*
 * Hooks Among Us game methods through Harmony so that, while this client is host, incoming
 * messages, RPCs, kill checks and chat lines pass through ProtectionModule before or after the
 * game handles them. Each prefix returns true to let the game method run and false to skip it, and
 * on non-host clients every patch lets the call through. Where a PlayerControl is at hand, its
 * PlayerId serves as the sender id. Chat also serves /anticheat commands typed by the local host
 * player, which edit the ban and whitelist sets under ProtectionModule.BanLock and optionally save
 * them to files.
 */
using BepInEx;
using HarmonyLib;
using InnerNet;
using Hazel;
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace AntiCheatPlugin
{
    // Prefix: Intercept incoming messages
    [HarmonyPatch(typeof(InnerNetClient), "HandleMessage")]
    internal class MessagePatch
    {
        /// <summary>
        /// A false from ValidateMessage makes Harmony skip HandleMessage, so the whole packet is
        /// dropped.
        /// </summary>
        private static bool Prefix(InnerNetClient __instance, MessageReader reader, SendOption sendOption)
        {
            // Only inspect on host/server
            if (!AmongUsClient.Instance.AmHost) return true; // allow since not host

            // Sender identity is not known here; a sentinel id is used
            int clientId = ProtectionModule.UnknownClientId;

            return ProtectionModule.ValidateMessage(clientId, reader);
        }
    }

    // Prefix on RPCs with callId extraction where possible
    [HarmonyPatch(typeof(PlayerControl), "HandleRpc")]
    internal class RpcPatch
    {
        /// <summary>
        /// Runs before each RPC and does only rate limiting here; content checks happen in Postfix,
        /// after the game has applied the RPC.
        /// </summary>
        private static bool Prefix(PlayerControl __instance, byte callId, MessageReader reader)
        {
            if (!AmongUsClient.Instance.AmHost) return true;

            // Try get sender id
            int sender = __instance?.PlayerId ?? AmongUsClient.Instance.ClientId;

            // Basic rate-limiting
            if (!ProtectionModule.OnRpcReceived(sender))
            {
                // drop if rate-limited
                return false;
            }

            return true;
        }

        /// <summary>
        /// This runs after HandleRpc, so the name read here is the one the game has just stored. A
        /// bad name therefore leads to a ban or kick, not a block.
        /// </summary>
        private static void Postfix(PlayerControl __instance, byte callId, MessageReader reader)
        {
            try
            {
                if (!AmongUsClient.Instance.AmHost) return;
                if (callId == 6) // SetName
                {
                    int sender = __instance?.PlayerId ?? AmongUsClient.Instance.ClientId;
                    string name = null;
                    try
                    {
                        // Access player name from PlayerControl.Data.PlayerName if available
                        var dataProp = __instance?.GetType().GetProperty("Data");
                        if (dataProp != null)
                        {
                            var data = dataProp.GetValue(__instance);
                            if (data != null)
                            {
                                var nameProp = data.GetType().GetProperty("PlayerName");
                                if (nameProp != null) name = nameProp.GetValue(data) as string;
                            }
                        }
                    }
                    catch { }
                    // Falls back to the Unity object name when Data or PlayerName is missing or
                    // when reflection throws.
                    if (string.IsNullOrEmpty(name))
                    {
                        try
                        {
                            name = __instance?.name;
                        }
                        catch { }
                    }
                    if (!string.IsNullOrEmpty(name))
                    {
                        if (!ProtectionModule.ValidateName(sender, name))
                        {
                            ProtectionModule.TryBanOrKick(sender, "Invalid name via RPC");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Creates a log source on each error, because this class keeps no logger of its
                // own.
                var logger = BepInEx.Logging.Logger.CreateLogSource("AntiCheat");
                logger.LogError($"RpcPatch.Postfix error: {ex}");
            }
        }
    }

    // Prefix on kill attempts (if available) to validate server knowledge
    [HarmonyPatch(typeof(PlayerControl), "CheckMurder")]
    internal class KillPatch
    {
        /// <summary>
        /// Returning CheckKill's result lets the game's CheckMurder run only when ProtectionModule
        /// accepts this killer and victim pair.
        /// </summary>
        private static bool Prefix(PlayerControl __instance, PlayerControl target)
        {
            if (!AmongUsClient.Instance.AmHost) return true;

            int killer = __instance.PlayerId;
            int victim = target.PlayerId;

            return ProtectionModule.CheckKill(killer, victim);
        }
    }

    // Heartbeat check (HudManager.Update is a safe heartbeat hook)
    [HarmonyPatch(typeof(HudManager), "Update")]
    internal class UpdatePatch
    {
        /// <summary>
        /// Called every HUD frame, so CheckHeartbeats runs once per frame while this client hosts.
        /// </summary>
        private static void Postfix()
        {
            if (AmongUsClient.Instance.AmHost)
            {
                ProtectionModule.CheckHeartbeats();
            }
        }
    }

    // Chat moderation & admin commands
    [HarmonyPatch(typeof(ChatController), "AddChat")]
    internal class ChatPatch
    {
        /// <summary>
        /// Checks run in a fixed order: spam rate first, so every line, empty ones included, goes
        /// through CheckChatSpam; then length, control characters, long runs of one character, and
        /// last the admin commands. Each rejection returns false, so the line never reaches the
        /// chat.
        /// </summary>
        private static bool Prefix(PlayerControl sourcePlayer, string chatText)
        {
            if (!AmongUsClient.Instance.AmHost) return true;
            if (sourcePlayer == null) return true;
            int clientId = sourcePlayer.PlayerId;

            // Block spam
            if (!ProtectionModule.CheckChatSpam(clientId)) return false;

            if (string.IsNullOrEmpty(chatText)) return true;

            if (chatText.Length > 256)
            {
                ProtectionModule.RegisterViolationPublic(clientId, "Chat message too long");
                ProtectionModule.TryBanOrKick(clientId, "Chat overflow");
                return false;
            }

            bool hasControl = false;
            foreach (char c in chatText)
            {
                if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')
                {
                    hasControl = true;
                    break;
                }
            }
            if (hasControl)
            {
                ProtectionModule.RegisterViolationPublic(clientId, "Chat contains control chars");
                ProtectionModule.TryBanOrKick(clientId, "Chat control chars");
                return false;
            }

            // Counts the current run of identical characters; 33 in a row, such as 33 'a's,
            // reaches repeat = 33 at i = 32 and triggers the violation.
            int repeat = 1;
            for (int i = 1; i < chatText.Length; i++)
            {
                repeat = (chatText[i] == chatText[i - 1]) ? repeat + 1 : 1;
                if (repeat > 32)
                {
                    ProtectionModule.RegisterViolationPublic(clientId, "Chat repeated chars");
                    ProtectionModule.TryBanOrKick(clientId, "Chat repeated chars");
                    return false;
                }
            }

            // Any line that starts with this prefix is kept out of chat, whether or not it is a
            // valid command and whoever sent it.
            if (chatText.StartsWith("/anticheat", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = chatText.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) return false;
                string sub = parts[1].ToLowerInvariant();

                // Only the host's own local player may run commands; other senders' command lines
                // are dropped without effect.
                if (!AmongUsClient.Instance.AmHost || sourcePlayer != PlayerControl.LocalPlayer)
                {
                    return false;
                }

                switch (sub)
                {
                    case "ban":
                        if (parts.Length >= 3)
                        {
                            string target = parts[2];
                            // The word "me" resolves to the friend code of the sender, which at
                            // this point is the local host player.
                            if (string.Equals(target, "me", StringComparison.OrdinalIgnoreCase))
                            {
                                string fc = ProtectionModule.GetFriendCodeById(clientId);
                                if (!string.IsNullOrEmpty(fc)) {
                                    // Adding and saving both happen inside BanLock, so the file
                                    // matches the set as it stood right after this change.
                                    lock (ProtectionModule.BanLock) { ProtectionModule.BannedPlayers.Add(fc); if (ProtectionModule.PersistBansToFile) ProtectionModule.SaveBanListToFile(); }
                                    ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Admin banned {fc} (by {clientId})");
                                }
                            }
                            else if (ProtectionModule.FriendCodeRegex.IsMatch(target))
                            {
                                lock (ProtectionModule.BanLock) { ProtectionModule.BannedPlayers.Add(target); if (ProtectionModule.PersistBansToFile) ProtectionModule.SaveBanListToFile(); }
                                ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Admin banned {target} (by {clientId})");
                            }
                        }
                        break;
                    case "unban":
                        if (parts.Length >= 3)
                        {
                            string target = parts[2];
                            // Any string is accepted as the target; the list is saved and the
                            // action logged only when something was actually removed.
                            lock (ProtectionModule.BanLock) { if (ProtectionModule.BannedPlayers.Remove(target)) { if (ProtectionModule.PersistBansToFile) ProtectionModule.SaveBanListToFile(); ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Admin unbanned {target} (by {clientId})"); } }
                        }
                        break;
                    case "list":
                        // Output goes to the log file, not to chat, and shows at most 50 entries.
                        ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Banned players: " + string.Join(", ", ProtectionModule.BannedPlayers.Take(50)));
                        break;
                    case "whitelist":
                        if (parts.Length >= 4)
                        {
                            string mode = parts[2].ToLowerInvariant();
                            string fc = parts[3];
                            lock (ProtectionModule.BanLock)
                            {
                                // Adding needs a friend-code match, while removal accepts "remove"
                                // or "rm" with any string.
                                if (mode == "add") { if (ProtectionModule.FriendCodeRegex.IsMatch(fc)) { ProtectionModule.WhitelistedPlayers.Add(fc); if (ProtectionModule.PersistBansToFile) ProtectionModule.SaveWhiteListToFile(); ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Admin whitelisted {fc} (by {clientId})"); } }
                                else if (mode == "remove" || mode == "rm") { if (ProtectionModule.WhitelistedPlayers.Remove(fc)) { if (ProtectionModule.PersistBansToFile) ProtectionModule.SaveWhiteListToFile(); ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Admin removed whitelist {fc} (by {clientId})"); } }
                            }
                        }
                        else if (parts.Length >= 3 && parts[2].ToLowerInvariant() == "list")
                        {
                            ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Whitelisted players: " + string.Join(", ", ProtectionModule.WhitelistedPlayers.Take(50)));
                        }
                        break;
                    case "save":
                        // Writes both lists whatever the PersistBansToFile setting is.
                        ProtectionModule.SaveBanListToFile(); ProtectionModule.SaveWhiteListToFile(); ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Admin saved lists (by {clientId})");
                        break;
                    case "load":
                        // Reloads bans, the whitelist and banned names from their files.
                        ProtectionModule.LoadBanListFromFile(); ProtectionModule.LoadWhiteListFromFile(); ProtectionModule.LoadBannedNamesFromFile(); ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Admin loaded lists (by {clientId})");
                        break;
                    case "config":
                        ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Config: RpcLimit={ProtectionModule.RpcLimit}, RpcInterval(s)={ProtectionModule.RpcInterval.TotalSeconds}, MaxViolations={ProtectionModule.MaxViolations}");
                        break;
                    default:
                        ProtectionModule.WriteLog($"{ProtectionModule.Timestamp()} Unknown anticheat command: {sub} (by {clientId})");
                        break;
                }
                // Every command, known or not, is kept out of the chat.
                return false;
            }

            return true;
        }
    }
}
