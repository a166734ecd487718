// Stand-in for the game's (RoR2) chat: a local log printed as "[Chat] text" and server broadcasts.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Chat
    {
        public const short BroadcastChatId = 59;
        private static readonly List<string> log = new List<string>();
        public static event Action onChatChanged;

        internal static void Clear() => log.Clear();

        public static void AddMessage(string message)
        {
            log.Add(message);
            if (log.Count > 100) log.RemoveAt(0);
            System.Console.WriteLine("[Chat] " + Regex.Replace(message ?? "", "<[^>]*>", ""));
            onChatChanged?.Invoke();
        }

        public static void AddMessage(ChatMessageBase message)
        {
            var text = message?.ConstructChatString();
            if (!string.IsNullOrEmpty(text)) AddMessage(text);
        }

        // Server: every client (the host's own client included) adds the message.
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            if (!NetworkServer.active) return;
            RoR2Application.EnsureClientHandlers();
            NetworkServer.SendToAll(BroadcastChatId, new BroadcastChatMessage { message = message });
        }

        // This process's chat is fed by its own primary client only.
        internal static void HandleBroadcastChat(NetworkMessage netMsg)
        {
            if (netMsg.conn != ClientScene.readyConnection) return;
            AddMessage(netMsg.ReadMessage<BroadcastChatMessage>().message);
        }

        public static void AddPickupMessage(CharacterBody body, string pickupToken, Color32 pickupColor, uint pickupQuantity, string pickupFormat)
        {
            AddMessage(new PlayerPickupChatMessage
            {
                subjectAsCharacterBody = body, baseToken = "PLAYER_PICKUP", pickupToken = pickupToken,
                pickupColor = pickupColor, pickupQuantity = pickupQuantity, pickupFormat = pickupFormat
            });
        }

        public partial class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString() => Language.GetStringFormatted(baseToken, paramTokens ?? new string[0]);
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(baseToken ?? "");
                writer.Write(paramTokens?.Length ?? 0);
                foreach (var token in paramTokens ?? new string[0]) writer.Write(token ?? "");
            }
            public override void Deserialize(NetworkReader reader)
            {
                baseToken = reader.ReadString();
                paramTokens = new string[reader.ReadInt32()];
                for (int i = 0; i < paramTokens.Length; i++) paramTokens[i] = reader.ReadString();
            }
        }

        public partial class PlayerPickupChatMessage : ChatMessageBase
        {
            public NetworkUser subjectAsNetworkUser;
            public CharacterBody subjectAsCharacterBody;
            public string baseToken, pickupToken, pickupFormat;
            public Color32 pickupColor;
            public uint pickupQuantity;
            private string subjectName;

            private string SubjectName()
            {
                if (subjectAsNetworkUser) return subjectAsNetworkUser.userName;
                if (subjectAsCharacterBody) return subjectAsCharacterBody.GetUserName();
                return subjectName ?? "???";
            }

            public override string ConstructChatString()
            {
                var item = Language.GetString(pickupToken);
                if (!string.IsNullOrWhiteSpace(pickupFormat)) item = Language.GetStringFormatted(pickupFormat, item);
                return Language.GetStringFormatted(baseToken, Util.EscapeRichTextForTextMeshPro(SubjectName()),
                    Util.GenerateColoredString(item, pickupColor), pickupQuantity == 1 ? "" : "(" + pickupQuantity + ")");
            }
            public override void Serialize(NetworkWriter writer)
            {
                // Writes the subject's name as plain text, which Deserialize keeps in subjectName;
                // the game's pickup message sends the subject's network objects instead and looks
                // up the name on each client.
                writer.Write(SubjectName());
                writer.Write(baseToken ?? ""); writer.Write(pickupToken ?? ""); writer.Write(pickupFormat ?? "");
                writer.Write(pickupColor.r); writer.Write(pickupColor.g); writer.Write(pickupColor.b); writer.Write(pickupColor.a);
                writer.Write(pickupQuantity);
            }
            public override void Deserialize(NetworkReader reader)
            {
                subjectName = reader.ReadString();
                baseToken = reader.ReadString(); pickupToken = reader.ReadString(); pickupFormat = reader.ReadString();
                pickupColor = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                pickupQuantity = reader.ReadUInt32();
            }
        }

        // Carries one chat message by its type name.
        private sealed class BroadcastChatMessage : MessageBase
        {
            public ChatMessageBase message;
            public override void Serialize(NetworkWriter writer)
            {
                writer.Write(message.GetType().AssemblyQualifiedName);
                message.Serialize(writer);
            }
            public override void Deserialize(NetworkReader reader)
            {
                var type = Type.GetType(reader.ReadString());
                if (type == null || !typeof(ChatMessageBase).IsAssignableFrom(type)) return;
                message = (ChatMessageBase)Activator.CreateInstance(type);
                message.Deserialize(reader);
            }
        }
    }

    public abstract partial class ChatMessageBase
    {
        public abstract string ConstructChatString();
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }
}
