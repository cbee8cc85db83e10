// Stand-in for the game's ZInput (Valheim): named buttons; nothing here presses one, so none is held.
public static class ZInput
{
    public static bool GetButton(string name) => false;
}
