// Stand-in for the game's ZDOVars (Valheim): the hashes of the ZDO value names.
public static class ZDOVars
{
    public static readonly int s_fuel = ZDO.Hash("fuel");
    public static readonly int s_health = ZDO.Hash("health");
    public static readonly int s_queued = ZDO.Hash("queued");
    public static readonly int s_stack = ZDO.Hash("stack");
    public static readonly int s_state = ZDO.Hash("state");
    public static readonly int s_items = ZDO.Hash("items");
    public static readonly int s_tag = ZDO.Hash("tag");
}
