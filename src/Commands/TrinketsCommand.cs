/*
 * Registers ee_trinkets, which walks every prefab in the game's ObjectDB and keeps those whose
 * item type is Trinket or Utility. For each one it prints the EMC value from the plugin registry,
 * or a note that the item is not registered. The prefab list exists only once a world is loaded,
 * so the command stops while ObjectDB or its item list is null. The whole report is built in one
 * StringBuilder and sent as a single reply.
 */
using System;
using System.Text;
using EquivalentExchange.Core;
using UnityEngine;

namespace EquivalentExchange.Commands
{
    internal static class TrinketsCommand
    {
        public static void Register()
        {
            CommandTexts.Register("ee_trinkets",
                "ee_trinkets — все артефакты: EMC-цена в реестре",
                "ee_trinkets — all trinkets: EMC price in the registry",
                (Terminal.ConsoleEventArgs args) =>
                {
                    Plugin p = Plugin.Instance;
                    ObjectDB odb = ObjectDB.instance;
                    if (odb == null || odb.m_items == null)
                    {
                        Reply.Send(args.Context, Loc.Tr(
                            "Нужно зайти в мир — артефакты берутся из префабов мира.",
                            "You need to enter a world — trinkets are taken from world prefabs."));
                        return;
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(Loc.Tr("Артефакты (Trinket/Utility):", "Trinkets (Trinket/Utility):"));
                    int shown = 0;
                    foreach (GameObject item in odb.m_items)
                    {
                        // A null prefab, or one without an ItemDrop, yields a null shared record
                        // and is skipped along with every item type other than Trinket and
                        // Utility.
                        ItemDrop itemDrop = item != null ? item.GetComponent<ItemDrop>() : null;
                        ItemDrop.ItemData.SharedData shared = itemDrop?.m_itemData?.m_shared;
                        if (shared == null ||
                            (shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket &&
                             shared.m_itemType != ItemDrop.ItemData.ItemType.Utility))
                            continue;

                        // The registry is looked up by the prefab's object name, which is also the
                        // name printed in the list.
                        string key = item.name;
                        long value;
                        if (p.Registry.TryGetValue(key, out value))
                            sb.AppendLine($"  {key}: {value} EMC");
                        else
                            sb.AppendLine(Loc.Tr($"  {key}: нет в реестре", $"  {key}: not in the registry"));
                        shown++;
                    }
                    // The shown counter lets an empty result still produce a line of text instead
                    // of only the header.
                    if (shown == 0) sb.AppendLine(Loc.Tr("  артефактов не найдено", "  no trinkets found"));
                    Reply.Send(args.Context, sb.ToString().TrimEnd());
                }, false);
        }
    }
}
