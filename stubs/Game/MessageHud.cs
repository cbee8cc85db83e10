// Stand-in for the game's MessageHud (Valheim): the on-screen messages. Each message is
// localized, kept in Messages and printed to the console.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    /// Stand-in extra: every message shown, oldest first, for the host and the tests.
    public readonly List<string> Messages = new List<string>();

    public enum MessageType { TopLeft = 1, Center = 2 }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showOnce = false, bool b2 = false)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        if (showOnce && Messages.Count > 0 && Messages[Messages.Count - 1] == text) return;
        Messages.Add(text);
        Console.WriteLine("[Message " + type + "] " + text);
    }
}
