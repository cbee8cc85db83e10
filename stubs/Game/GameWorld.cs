// Stand-in for the game's start-up (Valheim's scene loading): builds the world the way the game
// does (ZNet, ObjectDB, ZNetScene, ZoneSystem, the HUD, the inventory screen, the map, the
// console) and spawns the local player, whose profile is loaded from the game folder when saved.
using System.Collections.Generic;
using UnityEngine;

public static class GameWorld
{
    private static readonly List<GameObject> s_objects = new List<GameObject>();

    /// The game folder for saves and BepInEx's paths; call before loading the plugin.
    public static void Boot(string gameFolder)
    {
        BepInEx.Paths.SetGameRoot(gameFolder);
        ZNet.m_gameFolder = gameFolder;
    }

    private static T Create<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        s_objects.Add(go);
        return go.AddComponent<T>();
    }

    /// Starts the world with the local player (new, or loaded from its saved profile).
    public static Player Start(string gameFolder, string playerName)
    {
        Boot(gameFolder);
        Create<ZNet>("_NetScene").gameObject.AddComponent<Game>();
        Create<ZoneSystem>("_ZoneSystem");
        Create<ObjectDB>("_ObjectDB");
        Create<ZNetScene>("_ZNetScene");
        Create<MessageHud>("MessageHud");
        Create<Hud>("Hud");
        Create<InventoryGui>("InventoryGui");
        Create<Minimap>("Minimap");
        Create<Terminal>("Console");
        ZNet.instance.LoadWorld();

        var player = SpawnPlayer(ZNet.instance.GetHostPeer(), playerName, new Vector3(0f, 0f, 0f));
        var bench = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), new Vector3(3f, 0f, 0f), Quaternion.identity);
        s_objects.Add(bench);
        player.SetCraftingStation(bench.GetComponent<CraftingStation>());
        return player;
    }

    /// Stand-in extra: another player joins as its own peer; use ZNet.RunAs to act as it.
    public static Player AddPeer(string playerName)
    {
        var peer = ZNet.instance.AddPeer(playerName);
        Player player = null;
        ZNet.RunAs(peer, () => player = SpawnPlayer(peer, playerName, new Vector3(5f, 0f, 5f)));
        return player;
    }

    private static Player SpawnPlayer(ZNetPeer peer, string playerName, Vector3 position)
    {
        var go = new GameObject("Player");
        s_objects.Add(go);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.SetPlayerName(playerName);
        peer.m_player = player;
        peer.m_playerName = playerName;
        // The peer's own player is its local player (RunAs restores the host's afterwards).
        Player.m_localPlayer = player;
        if (!ZNet.LoadPlayerProfile(player)) GiveStartingKit(player);
        return player;
    }

    // A new character: some materials, food, valuables, a hammer and a club, and the recipes
    // (all but the bronze sword and the wisplight).
    private static void GiveStartingKit(Player player)
    {
        var db = ObjectDB.instance;
        var inv = player.GetInventory();
        foreach (var (name, amount) in new[] { ("Hammer", 1), ("Club", 1), ("Wood", 30), ("Stone", 20), ("Resin", 10),
                     ("Flint", 5), ("LeatherScraps", 10), ("DeerHide", 6), ("Raspberry", 10), ("CookedMeat", 5), ("Amber", 3),
                     ("Coins", 50), ("CopperOre", 10), ("TinOre", 5), ("Coal", 10), ("Bronze", 4) })
            inv.AddItem(db.GetItemPrefab(name), amount);
        foreach (var recipe in db.m_recipes)
            if (recipe.name != "Recipe_SwordBronze" && recipe.name != "Recipe_Demister") player.AddKnownRecipe(recipe);
    }

    /// Ends the world without saving and resets the game's statics (for tests).
    public static void Stop()
    {
        foreach (var go in s_objects) if (go != null) Object.Destroy(go);
        s_objects.Clear();
        EngineLoop.Reset();
        ZNet.instance = null;
        ZRoutedRpc.instance = null;
        ObjectDB.instance = null;
        ZNetScene.instance = null;
        Game.m_worldLevel = 0;
        FejdStartup.instance = null;
        Player.m_localPlayer = null;
        Player.GetAllPlayers().Clear();
        CraftingStation.ClearAll();
        Terminal.instance = null;
        Localization.Reset();
        ZoneSystem.instance = null;
        MessageHud.instance = null;
        Hud.instance = null;
        InventoryGui.instance = null;
        Minimap.instance = null;
    }
}
