using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EquivalentExchange.World;

/// <summary>
/// Метка на карте у входа в данж (интерьер). Определение «вошли в данж»: если игрок в интерьере
/// внутри Room — берётся её DungeonGenerator, а без генератора — кластер комнат (80 м по XZ, 60 м по Y);
/// если комнаты нет (статический дом) — ближайший в пределах 80 м гейтвей, метка по его m_targetPoint.
/// Соседний данж даёт свою метку. Безымянная метка того же типа рядом используется повторно.
/// Проверка идёт раз в 0,5 с. При выходе из данжа метка отмечается «данж зачищен», если в его
/// комнатах (для статического дома — в сфере вокруг гейтвея) нет сундуков с предметами;
/// появился лут — отметка снимается.
/// </summary>
internal static class DungeonPins
{
    private const float CheckInterval = 0.5f;

    /// <summary>Радиус поиска своей безымянной метки рядом с позицией новой метки.</summary>
    private const float OwnPinMatchRadius = 8f;

    /// <summary>Чужой интерьер далеко по XZ — не кластер; небольшой вертикальный зазор на лестницах.</summary>
    private const float ClusterXZ = 80f;

    private const float ClusterY = 60f;

    private static readonly Dictionary<Vector3, Minimap.PinData> _dungeonPins = new();

    private static FieldInfo _pinsField;

    private static ZNet _world;

    /// <summary>Текущий данж (y = 0) и комнаты его кластера — точные room box'ы (null — статический дом, метка по гейтвею).</summary>
    private static Vector3 _currentDungeon;
    private static Room[] _currentRooms;
    private static Vector3 _currentGateway;
    private static bool _insideDungeon;
    private static float _nextCheck;
    private static bool _warnedNoRoom;

    /// <summary>Радиус проверки зачистки статического дома вокруг гейтвея.</summary>
    private const float StaticClearedRadius = 50f;

    public static void Tick()
    {
        var player = Player.m_localPlayer;
        // unscaledTime keeps the 0.5 s checks running while Time.timeScale is 0 or changed.
        if (player == null || Time.unscaledTime < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.unscaledTime + CheckInterval;

        var world = ZNet.instance;
        if (!ReferenceEquals(world, _world))
        {
            _world = world;
            _dungeonPins.Clear();
            _currentDungeon = Vector3.zero;
            _currentRooms = null;
            _currentGateway = Vector3.zero;
            _insideDungeon = false;
            _warnedNoRoom = false;
            // A different ZNet instance means a different world or session, so the old pins and
            // state are dropped and this tick does nothing else. This also happens on the first
            // tick, when _world is still null.
            return;
        }

        var pos = player.transform.position;
        if (!Character.InInterior(pos))
        {
            if (_insideDungeon)
            {
                _insideDungeon = false;
                // TryMarkCleared reads _currentRooms and _currentGateway, so it must run before
                // they are reset. _currentDungeon is left as it is because it is the key of the
                // pin to update.
                TryMarkCleared();
                _currentRooms = null;
                _currentGateway = Vector3.zero;
            }
            return;
        }

        var room = FindRoomAt(pos);
        if (room != null)
        {
            var generator = FindGenerator(room);
            if (generator != null)
            {
                EnterGeneratorDungeon(generator);
                return;
            }

            // Room вне DungeonGenerator — метка по кластеру.
            var cluster = CollectCluster(room);
            var center = ClusterCenter(cluster);
            // The center is the mean of whichever rooms are loaded. Rooms loading or unloading
            // shift it, so the same place counts as a new dungeon, and EnsurePin then reuses the
            // unnamed pin within 8 m instead of adding another.
            if (_insideDungeon && center == _currentDungeon)
            {
                return;
            }
            if (_insideDungeon)
            {
                // When the player walks from one dungeon straight into another, the old one is
                // judged here, before its key and rooms are overwritten below.
                TryMarkCleared();
            }
            _insideDungeon = true;
            _currentDungeon = center;
            _currentRooms = cluster.ToArray();
            _currentGateway = Vector3.zero;
            EnsurePin(center, PinPosition(cluster), $"комнат в данже: {cluster.Count}");
            return;
        }

        var gateway = FindInteriorGateway(pos);
        if (gateway == null)
        {
            if (!_warnedNoRoom)
            {
                _warnedNoRoom = true;
                // This full scan runs only once per world, because _warnedNoRoom is reset only on
                // a world change.
                int rooms = Object.FindObjectsByType<Room>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length;
                Plugin.Instance?.Log.LogInfo(
                    $"DungeonPins: игрок в интерьере (y={pos.y:0}), но ни комната данжа, " +
                    $"ни гейтвей входа не найдены (загружено комнат: {rooms}).");
            }
            return;
        }

        var gPos = gateway.transform.position;
        // y is zeroed so that keys compare by XZ only, like the other dungeon keys.
        var gatewayCenter = new Vector3(gPos.x, 0f, gPos.z);
        if (_insideDungeon && gatewayCenter == _currentDungeon)
        {
            return;
        }
        if (_insideDungeon)
        {
            TryMarkCleared();
        }
        _insideDungeon = true;
        _currentDungeon = gatewayCenter;
        _currentRooms = null;
        _currentGateway = gPos;
        EnsurePin(gatewayCenter, PinPositionForGateway(gateway), "статический интерьер, вход через гейтвей");
    }

    /// <summary>Комната, чей box содержит точку (Inactive Room'ы входят — игрок может быть не во всех клонах).</summary>
    private static Room FindRoomAt(Vector3 point)
    {
        foreach (var room in Object.FindObjectsByType<Room>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (room != null && ContainsPoint(room, point))
            {
                return room;
            }
        }
        return null;
    }

    private static bool ContainsPoint(Room room, Vector3 point)
    {
        var local = room.transform.InverseTransformPoint(point);
        // m_size is the full box extent, and the test runs in room-local space, so rotation is
        // accounted for. Example: m_size (20, 8, 30) contains local points within ±10, ±4 and ±15.
        var h = room.m_size * 0.5f;
        return Mathf.Abs(local.x) <= h.x && Mathf.Abs(local.y) <= h.y && Mathf.Abs(local.z) <= h.z;
    }

    /// <summary>DungeonGenerator — корень данжа: первый предок комнаты с ним.</summary>
    private static DungeonGenerator FindGenerator(Room room)
    {
        for (var t = room.transform.parent; t != null; t = t.parent)
        {
            var g = t.GetComponent<DungeonGenerator>();
            if (g != null)
            {
                return g;
            }
        }
        return null;
    }

    /// <summary>
    /// Метка для данжа с DungeonGenerator — по позиции генератора, без радиусных эвристик.
    /// </summary>
    private static void EnterGeneratorDungeon(DungeonGenerator generator)
    {
        var gPos = generator.transform.position;
        var center = new Vector3(gPos.x, 0f, gPos.z);
        if (_insideDungeon && center == _currentDungeon)
        {
            return;
        }
        if (_insideDungeon)
        {
            TryMarkCleared();
        }
        _insideDungeon = true;
        _currentDungeon = center;
        // Inactive rooms are included, as in FindRoomAt.
        _currentRooms = generator.GetComponentsInChildren<Room>(true);
        _currentGateway = Vector3.zero;
        var pinPos = PinPosition(generator);
        EnsurePin(center, pinPos, $"комнат в данже: {_currentRooms.Length} (генератор {gPos.x:0},{gPos.z:0})");
    }

    private static Teleport FindInteriorGateway(Vector3 playerPos)
    {
        Teleport best = null;
        // Starting at ClusterXZ limits the search to gateways under 80 m away in XZ and under 60 m
        // apart in height; the nearest one wins.
        float bestDist = ClusterXZ;
        foreach (var tp in Object.FindObjectsByType<Teleport>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (tp == null)
            {
                continue;
            }
            var p = tp.transform.position;
            if (p.y <= 3000f) // телепорт верхнего мира, не интерьера
            {
                continue;
            }
            var d = Utils.DistanceXZ(p, playerPos);
            if (d >= bestDist || Mathf.Abs(p.y - playerPos.y) >= ClusterY)
            {
                continue;
            }
            bestDist = d;
            best = tp;
        }
        return best;
    }

    private static Vector3 PinPositionForGateway(Teleport gateway)
    {
        var target = gateway.m_targetPoint;
        var p = target != null ? target.transform.position : gateway.transform.position;
        return new Vector3(p.x, 0f, p.z);
    }

    /// <summary>
    /// Зачищен: рядом, в XZ <see cref="StaticClearedRadius"/> и по высоте <see cref="ClusterY"/>,
    /// нет сундуков с предметами.
    /// </summary>
    private static bool IsClearedAround(Vector3 center)
    {
        // Without FindObjectsInactive.Include only active containers are checked, so inactive ones
        // holding items do not block clearing.
        foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            if (NearInteriorPoint(c.transform.position, center) && c.GetInventory().NrOfItems() > 0)
            {
                return false;
            }
        }
        return true;
    }

    private static bool NearInteriorPoint(Vector3 point, Vector3 center)
    {
        return Utils.DistanceXZ(point, center) < StaticClearedRadius
            && Mathf.Abs(point.y - center.y) < ClusterY;
    }

    /// <summary>Комнаты рядом со стартовой: все в <see cref="ClusterXZ"/> и по Y в пределах <see cref="ClusterY"/>.</summary>
    private static List<Room> CollectCluster(Room seed)
    {
        var cluster = new List<Room>();
        var seedPos = seed.transform.position;
        foreach (var r in Object.FindObjectsByType<Room>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (r == null)
            {
                continue;
            }
            var p = r.transform.position;
            if (Utils.DistanceXZ(seedPos, p) < ClusterXZ && Mathf.Abs(p.y - seedPos.y) < ClusterY)
            {
                cluster.Add(r);
            }
        }
        return cluster;
    }

    private static Vector3 ClusterCenter(List<Room> rooms)
    {
        var sum = Vector3.zero;
        foreach (var r in rooms)
        {
            sum += r.transform.position;
        }
        // Guards against division by zero; the seed room normally lands in its own cluster, so the
        // count is at least one.
        var center = rooms.Count > 0 ? sum / rooms.Count : Vector3.zero;
        return new Vector3(center.x, 0f, center.z);
    }

    /// <summary>
    /// Метка для данжа с DungeonGenerator: вход = ближайшая к генератору комната с m_entrance;
    /// если такой нет — позиция самого генератора.
    /// </summary>
    private static Vector3 PinPosition(DungeonGenerator generator)
    {
        var gPos = generator.transform.position;
        Room nearestEntrance = null;
        // Entrance rooms are compared by XZ distance only. If there is none, the generator
        // position is used.
        float nearestDist = float.MaxValue;

        foreach (var room in generator.GetComponentsInChildren<Room>(true))
        {
            if (room == null || !room.m_entrance)
            {
                continue;
            }
            var d = Utils.DistanceXZ(gPos, room.transform.position);
            if (d < nearestDist)
            {
                nearestDist = d;
                nearestEntrance = room;
            }
        }

        var pos = nearestEntrance != null ? nearestEntrance.transform.position : gPos;
        return new Vector3(pos.x, 0f, pos.z);
    }

    private static Vector3 PinPosition(List<Room> rooms)
    {
        // The cluster center is also the fallback when no room has m_entrance.
        var center = ClusterCenter(rooms);
        Room nearestEntrance = null;
        float nearestDist = float.MaxValue;

        foreach (var room in rooms)
        {
            if (room == null || !room.m_entrance)
            {
                continue;
            }
            var d = Utils.DistanceXZ(center, room.transform.position);
            if (d < nearestDist)
            {
                nearestDist = d;
                nearestEntrance = room;
            }
        }

        var pos = nearestEntrance != null ? nearestEntrance.transform.position : center;
        return new Vector3(pos.x, 0f, pos.z);
    }

    private static void EnsurePin(Vector3 key, Vector3 pinPos, string details)
    {
        var minimap = Minimap.instance;
        if (minimap == null)
        {
            return;
        }

        var pin = FindOwnPin(minimap, pinPos)
            ?? minimap.AddPin(pinPos, Minimap.PinType.Icon3, string.Empty, save: true, isChecked: false);
        // Several keys can end up pointing at the same reused pin.
        _dungeonPins[key] = pin;
        Plugin.Instance?.Log.LogInfo($"Метка данжа поставлена: {pinPos} ({details}).");
    }

    /// <summary>Своя метка у входа: типа Icon3, без имени, ближайшая в 8 м.</summary>
    private static Minimap.PinData FindOwnPin(Minimap minimap, Vector3 pinPos)
    {
        // m_pins is private, so it is read by reflection and the lookup is cached. If the field is
        // not found, null is returned and every entry adds a new pin.
        _pinsField ??= AccessTools.Field(typeof(Minimap), "m_pins");
        if (!(_pinsField?.GetValue(minimap) is List<Minimap.PinData> pins))
        {
            return null;
        }

        Minimap.PinData best = null;
        float bestDist = OwnPinMatchRadius;
        foreach (var pin in pins)
        {
            // Any unnamed Icon3 pin qualifies, including one the player placed; named pins are
            // never taken.
            if (pin == null || pin.m_type != Minimap.PinType.Icon3 || !string.IsNullOrEmpty(pin.m_name))
            {
                continue;
            }
            var d = Utils.DistanceXZ(pinPos, pin.m_pos);
            if (d >= bestDist)
            {
                continue;
            }
            bestDist = d;
            best = pin;
        }
        return best;
    }

    private static void TryMarkCleared()
    {
        bool cleared = _currentRooms != null
            ? IsCleared(_currentRooms)
            : _currentGateway != Vector3.zero && IsClearedAround(_currentGateway);

        if (!_dungeonPins.TryGetValue(_currentDungeon, out var pin))
        {
            return;
        }
        // Зачищенный данж отмечается на метке; если в нём снова появился лут — отметка снимается.
        if (cleared && !pin.m_checked)
        {
            // The flag is written only when the state changes, so each transition is logged once.
            pin.m_checked = true;
            Plugin.Instance?.Log.LogInfo("Данж зачищен: метка перечёркнута.");
        }
        else if (!cleared && pin.m_checked)
        {
            pin.m_checked = false;
            Plugin.Instance?.Log.LogInfo("В данже появились непустые сундуки: перечёркивание снято.");
        }
    }

    /// <summary>Зачищен: внутри комнат нет сундуков с предметами, пустые не считаются.</summary>
    private static bool IsCleared(Room[] rooms)
    {
        foreach (var c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            if (PointInAnyRoom(c.transform.position, rooms) && c.GetInventory().NrOfItems() > 0)
            {
                return false;
            }
        }
        return true;
    }

    private static bool PointInAnyRoom(Vector3 point, Room[] rooms)
    {
        foreach (var room in rooms)
        {
            if (room != null && ContainsPoint(room, point))
            {
                return true;
            }
        }
        return false;
    }
}
