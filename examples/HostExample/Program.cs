// The example host: plays the part of BepInEx and Among Us on the stand-ins in stubs/.
// It loads the plug-in as BepInEx does, plays a few game events through the patched game methods,
// then takes each line of standard input as the host's own chat, until the input ends.
using System;
using System.Linq;
using System.Text;
using Hazel;
using InnerNet;
using UnityEngine;

var client = AmongUsClient.Instance = new AmongUsClient { AmHost = true, GameState = InnerNetClient.GameStates.Started };
var host = Player(0, "Host", "hostplayer#1000", 0f);
var crew = Player(1, "Crew", "crewmate#2000", 1f);
var impostor = Player(2, "Impostor", "impostor#3000", 1.5f);
impostor.Data.IsImpostor = true;
PlayerControl.LocalPlayer = host;
var chat = new ChatController();

// BepInEx creates the plug-in and calls Load(); the game folder is this program's folder.
new AntiCheatPlugin.AntiCheatPlugin().Load();

chat.AddChat(crew, "hello everyone");
Console.WriteLine($"> Crew says hello: {(chat.ChatLines.Count == 1 ? "shown" : "dropped")}");

impostor.CheckMurder(crew);
Console.WriteLine($"> Impostor kills Crew beside him: {(crew.Data.IsDead ? "handled" : "dropped")}");

for (int i = 0; i <= AntiCheatPlugin.ProtectionModule.RpcLimit; i++) impostor.HandleRpc(0, new MessageReader(new byte[0]));
Console.WriteLine($"> Impostor sends {AntiCheatPlugin.ProtectionModule.RpcLimit + 1} RPCs at once: {Kicked(impostor)}");

byte[] name = Encoding.UTF8.GetBytes("<b>Crew</b>");
crew.HandleRpc(6, new MessageReader(new[] { (byte)name.Length }.Concat(name).ToArray()));
Console.WriteLine($"> Crew renames itself <b>Crew</b>: {Kicked(crew)}");

new HudManager().Update();
Console.WriteLine($"> HUD update (heartbeat check): {client.allClients.Count} client(s) still connected");

client.HandleMessage(new MessageReader(new byte[5000]), SendOption.Reliable);
Console.WriteLine($"> 5000-byte message: {(client.HandledMessages.Count == 0 ? "dropped" : "handled")}");

Console.WriteLine("Type the host's chat, for instance /anticheat list; end the input (Ctrl+D) to quit.");
string line;
while ((line = Console.ReadLine()) != null)
{
    int shown = chat.ChatLines.Count;
    chat.AddChat(host, line);
    Console.WriteLine(chat.ChatLines.Count > shown ? "> shown in chat" : "> taken by the plug-in");
}

static PlayerControl Player(byte id, string name, string friendCode, float x)
{
    AmongUsClient.Instance.allClients.Add(new ClientData { Id = id, PlayerName = name, FriendCode = friendCode });
    var player = new PlayerControl { PlayerId = id, name = name };
    player.Data.PlayerName = name;
    player.transform.position = new Vector3(x, 0f, 0f);
    PlayerControl.AllPlayerControls.Add(player);
    return player;
}

static string Kicked(PlayerControl player) => AmongUsClient.Instance.FindClientById(player.PlayerId) == null ? "kicked" : "not kicked";
