// Stand-in for the game's ZInput (Valheim): named buttons; the host/tests hold them with SetButton.
using System.Collections.Generic;

public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();

    public static bool GetButton(string name) => s_held.Contains(name);

    /// Stand-in extra: holds or releases a named button.
    public static void SetButton(string name, bool down)
    {
        if (down) s_held.Add(name);
        else s_held.Remove(name);
    }

    public static void Reset() => s_held.Clear();
}
