// Stand-in for Valheim's Chat: the in-game chat. SendText: a shout goes to everybody through the
// routed RPC "ChatMessage" (which also runs on the sender); say (Normal) and whisper are shown
// locally only (the game sends them to nearby players, none of whom exist here).
// OnNewChatMessage adds "<color=orange>NAME</color>: <color=#RRGGBBAA>TEXT</color>" to the
// buffer, as the game does.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chat : Terminal
{
    private static Chat m_instance;

    public static Chat instance => m_instance;

    public float m_hideDelay = 10f;
    public float m_hideTimer = 9999f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_instance = this;
        InitTerminal();
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
        }
        else
        {
            Debug.LogWarning("Chat: no ZRoutedRpc yet (create ZNet first); ChatMessage not registered");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // Only the timer advances here; the game's Chat.Update also handles chat input and hides
        // the window once m_hideTimer passes m_hideDelay.
        m_hideTimer += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer == null)
        {
            return;
        }
        if (type == Talker.Type.Shout)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", localPlayer.GetHeadPoint(), (int)Talker.Type.Shout, UserInfo.GetLocalUser(), text);
        }
        else
        {
            OnNewChatMessage(localPlayer.gameObject, ZNet.GetUID(), localPlayer.GetHeadPoint(), type, UserInfo.GetLocalUser(), text);
        }
    }

    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
    {
        m_hideTimer = 0f;
        // The game also shows the text in the world at the speaker (AddInworldText); this stub
        // only adds it to the chat buffer.
        if (type != Talker.Type.Ping)
        {
            AddString(sender?.GetDisplayName() ?? "", text, type);
        }
    }

    public void AddString(string user, string text, Talker.Type type, bool timestamp = false)
    {
        string color = "#FFFFFFFF";
        switch (type)
        {
            case Talker.Type.Whisper:
                color = "#FFFFFFBF";
                text = text.ToLowerInvariant();
                break;
            case Talker.Type.Shout:
                color = "#FFEB04FF";
                text = text.ToUpper();
                break;
        }
        string prefix = timestamp ? "[" + System.DateTime.Now.ToString("HH:mm:ss") + "] " : "";
        AddString(prefix + "<color=orange>" + user + "</color>: <color=" + color + ">" + text + "</color>");
    }
}
