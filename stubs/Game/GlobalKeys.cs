// Stand-in for the game's GlobalKeys (Valheim): world modifiers that ZoneSystem holds.
public enum GlobalKeys
{
    NoBuildCost = 0,
    NoCraftCost = 1,
    NoWorkbench = 2,
    NoBossPortals = 3,
    NoMap = 4,
    NoPortals = 5,
}
