// Stand-in for the game, Among Us: the lobby, players, HUD and chat members that the plug-in patches and reads.
// Parameter names match the game's: the Harmony patches bind their arguments by name.
// The patched methods are not inlined, so that a call always reaches the patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Hazel;
using UnityEngine;

namespace InnerNet
{
    public class PlatformSpecificData
    {
        public string PlatformName;
    }

    public class ClientData
    {
        public int Id;
        public string PlayerName;
        public string FriendCode;
        public string ProductUserId;
        public PlatformSpecificData PlatformData = new PlatformSpecificData();
    }

    public class InnerNetClient : MonoBehaviour
    {
        public enum GameStates { NotJoined, Joined, Started, Ended }

        public GameStates GameState;
        public bool AmHost;
        public int ClientId;
        public List<ClientData> allClients = new List<ClientData>();
        public List<MessageReader> HandledMessages = new List<MessageReader>();

        public ClientData FindClientById(int id) => allClients.Find(c => c.Id == id);

        public void KickPlayer(int clientId, bool ban) => allClients.RemoveAll(c => c.Id == clientId);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleMessage(MessageReader reader, SendOption sendOption) => HandledMessages.Add(reader);
    }
}

public class AmongUsClient : InnerNet.InnerNetClient
{
    public static AmongUsClient Instance;
}

public class NetworkedPlayerInfo
{
    public string PlayerName { get; set; }
    public bool IsImpostor { get; set; }
    public bool IsDead { get; set; }
}

public class PlayerControl : MonoBehaviour
{
    public static List<PlayerControl> AllPlayerControls = new List<PlayerControl>();
    public static PlayerControl LocalPlayer;

    public byte PlayerId;
    public NetworkedPlayerInfo Data { get; set; } = new NetworkedPlayerInfo();

    /// <summary>callId 6 is SetName; other calls do nothing here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRpc(byte callId, MessageReader reader)
    {
        if (callId == 6) Data.PlayerName = reader.ReadString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckMurder(PlayerControl target) => target.Data.IsDead = true;
}

public class HudManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class ChatController : MonoBehaviour
{
    public List<string> ChatLines = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddChat(PlayerControl sourcePlayer, string chatText) => ChatLines.Add(chatText);
}
