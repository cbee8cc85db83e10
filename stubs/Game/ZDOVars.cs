// Stand-in for the game's ZDOVars (Valheim): the hashes of the ZDO value names.
public static class ZDOVars
{
    public static readonly int s_fuel = ZDO.Hash("fuel");
    public static readonly int s_health = ZDO.Hash("health");
    public static readonly int s_queued = ZDO.Hash("queued");
    public static readonly int s_stack = ZDO.Hash("stack");
    public static readonly int s_accTime = ZDO.Hash("accTime");
    public static readonly int s_startTime = ZDO.Hash("StartTime");
    public static readonly int s_bakeTimer = ZDO.Hash("bakeTimer");
    public static readonly int s_spawnTime = ZDO.Hash("spawntime");
    public static readonly int s_content = ZDO.Hash("Content");
    public static readonly int s_state = ZDO.Hash("state");
    public static readonly int s_items = ZDO.Hash("items");
    public static readonly int s_tag = ZDO.Hash("tag");
    public static readonly int s_level = ZDO.Hash("level");
    public static readonly int s_tamed = ZDO.Hash("tamed");
}
