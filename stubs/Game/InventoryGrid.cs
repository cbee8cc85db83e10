// Stand-in for the game's InventoryGrid (Valheim): the slots of one inventory on screen. Each slot
// is an InventoryElement (a button with icon and amount) under m_gridRoot; a click on a slot goes
// to m_onSelected, a right click to m_onRightClick (InventoryGui's handlers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select = 0, Split = 1, Move = 2, Drop = 3 }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 64f;
    public UIGroupHandler m_uiGroup;
    public RectTransform m_tooltipAnchor;
    public MonoBehaviour m_ensureVisible;
    public Scrollbar m_scrollbar;
    public Action<InventoryGrid, ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemData, Vector2i> m_onRightClick;
    public Action<InventoryGrid, ItemData, Vector2i> m_onReleased;
    public Action<Vector2i> m_onEnter;
    public Func<ItemData, bool> CanDropDragOntoItem;
    public Action<InventoryGrid, ItemData, Vector2i> OnSetTouchSelection;

    private Inventory m_inventory;
    private int m_width;
    private int m_height;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory != null) UpdateGui(player, dragItem);
    }

    public void ResetView()
    {
        if (m_gridRoot != null) m_gridRoot.anchoredPosition = Vector2.zero;
    }

    /// Builds the elements when the size changed (or they are gone), then shows the items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (!ElementsBuilt(width, height)) BuildElements(width, height);
        foreach (var element in m_elements)
        {
            element.m_used = false;
            element.m_icon.gameObject.SetActive(false);
            element.m_amount.text = "";
            element.m_quality.text = "";
            element.m_equiped.gameObject.SetActive(false);
            element.m_tooltip.Set("", "");
        }
        foreach (var item in m_inventory.GetAllItems())
        {
            var element = GetElement(item.m_gridPos.x, item.m_gridPos.y);
            if (element == null) continue;
            element.m_used = true;
            element.m_icon.gameObject.SetActive(true);
            element.m_icon.sprite = item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            element.m_icon.color = item == dragItem ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
            if (item.m_shared.m_maxStackSize > 1) element.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            if (item.m_shared.m_maxQuality > 1) element.m_quality.text = item.m_quality.ToString();
            element.m_equiped.gameObject.SetActive(item.m_equipped);
            element.m_tooltip.Set(item.m_shared.m_name, item.m_shared.m_description);
        }
    }

    private bool ElementsBuilt(int width, int height)
    {
        if (width != m_width || height != m_height || m_elements.Count != width * height) return false;
        foreach (var element in m_elements)
            if (element.m_go == null || element.m_go.transform.parent != m_gridRoot) return false;
        return true;
    }

    /// A new list: a cloned grid may share the original's, whose elements stay with the original.
    private void BuildElements(int width, int height)
    {
        foreach (var element in m_elements)
            if (element.m_go != null && element.m_go.transform.parent == m_gridRoot) Destroy(element.m_go);
        m_elements = new List<InventoryElement>();
        m_width = width;
        m_height = height;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                m_elements.Add(CreateElement(x, y));
    }

    private InventoryElement CreateElement(int x, int y)
    {
        float space = m_elementSpace;
        var bkg = InventoryGui.UiImage("Element (" + x + "," + y + ")", m_gridRoot,
            new Vector2((x + 0.5f) * space, -(y + 0.5f) * space), new Vector2(space - 4f, space - 4f), new Color(0f, 0f, 0f, 0.5f));
        bkg.rectTransform.anchorMin = bkg.rectTransform.anchorMax = new Vector2(0f, 1f);
        var go = bkg.gameObject;
        var element = new InventoryElement { m_go = go, m_button = go.AddComponent<Button>(), m_tooltip = go.AddComponent<UITooltip>(), Position = new Vector2i(x, y) };
        element.m_icon = InventoryGui.UiImage("icon", go.transform, Vector2.zero, new Vector2(space * 0.75f, space * 0.75f), Color.white);
        element.m_amount = InventoryGui.UiText("amount", go.transform, new Vector2(0f, -space * 0.3f), new Vector2(space - 8f, 16f), "", 12f);
        element.m_amount.alignment = TextAlignmentOptions.TopRight;
        element.m_quality = InventoryGui.UiText("quality", go.transform, new Vector2(0f, space * 0.3f), new Vector2(space - 8f, 16f), "", 12f);
        element.m_quality.alignment = TextAlignmentOptions.TopRight;
        element.m_equiped = InventoryGui.UiImage("equiped", go.transform, Vector2.zero, new Vector2(space - 4f, space - 4f), new Color(0.3f, 0.5f, 1f, 0.4f));
        element.m_button.onClick.AddListener(() => Click(element.Position, Modifier.Select));
        return element;
    }

    private InventoryElement GetElement(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return null;
        return m_elements[y * m_width + x];
    }

    /// Puts `amount` of the dragged item at pos: into the empty slot or onto its stack; an item of
    /// another kind there (or a whole unstackable one) swaps to where the dragged item was.
    public bool DropItem(Inventory fromInventory, ItemData item, int amount, Vector2i pos)
    {
        var at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && amount == item.m_stack && (at.m_shared.m_name != item.m_shared.m_name
            || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality) || at.m_shared.m_maxStackSize == 1))
        {
            var from = item.m_gridPos;
            var hold = new Inventory("", null, 1, 1);
            hold.MoveItemToThis(m_inventory, at, at.m_stack, 0, 0);
            if (!m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y))
            {
                m_inventory.MoveItemToThis(hold, at, at.m_stack, pos.x, pos.y);
                return false;
            }
            fromInventory.MoveItemToThis(hold, at, at.m_stack, from.x, from.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    /// Stand-in extra for the host and tests: a click on the slot (the game's left click; Move is a
    /// shift-click, Split a ctrl-click).
    public void Click(Vector2i pos, Modifier mod)
    {
        if (m_inventory != null) m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }

    /// Stand-in extra: a right click on the slot; an empty slot does nothing.
    public void RightClick(Vector2i pos)
    {
        var item = m_inventory != null ? m_inventory.GetItemAt(pos.x, pos.y) : null;
        if (item != null) m_onRightClick?.Invoke(this, item, pos);
    }
}
