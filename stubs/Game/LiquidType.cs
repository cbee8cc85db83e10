// Stand-in for the game's LiquidType (Valheim): the kinds of liquid a surface holds.
public enum LiquidType
{
    Water = 0,
    Tar = 1,
    All = 10,
}
