// Stand-in for the game's Hud (Valheim): the in-game HUD. Awake builds a plain layout (hover name,
// the hovered piece's health bar, the build selection, the guardian-power cell); each frame it
// shows what the local player hovers and, with a build tool out, the selected piece.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_buildHud;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public TMP_Text m_hoverName;
    public RectTransform m_pieceHealthRoot;
    public Image m_pieceHealthBar;
    public GameObject m_gpRoot;
    public Image m_gpIcon;

    private void Awake()
    {
        instance = this;
        var root = InventoryGui.UiRect("hudroot", transform, Vector2.zero, new Vector2(1920f, 1080f));
        m_hoverName = InventoryGui.UiText("HoverName", root, new Vector2(0f, -40f), new Vector2(400f, 30f), "", 18f);
        m_pieceHealthRoot = InventoryGui.UiRect("PieceHealthRoot", root, new Vector2(0f, 60f), new Vector2(64f, 64f));
        m_pieceHealthBar = InventoryGui.UiImage("bar", m_pieceHealthRoot, Vector2.zero, new Vector2(64f, 8f), new Color(0.3f, 0.9f, 0.3f));
        m_pieceHealthRoot.gameObject.SetActive(false);
        var build = InventoryGui.UiRect("BuildHud", root, new Vector2(0f, 440f), new Vector2(600f, 120f));
        m_buildHud = build.gameObject;
        m_buildSelection = InventoryGui.UiText("SelectedPiece", build, new Vector2(0f, 20f), new Vector2(600f, 30f), "", 20f);
        m_pieceDescription = InventoryGui.UiText("PieceDescription", build, new Vector2(0f, -20f), new Vector2(600f, 40f), "", 14f);
        m_buildHud.SetActive(false);
        var gp = InventoryGui.UiRect("GuardianPower", root, new Vector2(-880f, -440f), new Vector2(64f, 64f));
        m_gpRoot = gp.gameObject;
        m_gpIcon = InventoryGui.UiImage("Icon", gp, Vector2.zero, new Vector2(56f, 56f), Color.white);
        InventoryGui.UiText("Name", gp, new Vector2(0f, -40f), new Vector2(120f, 20f), "", 14f);
        InventoryGui.UiText("TimeText", gp, Vector2.zero, new Vector2(64f, 20f), "", 14f);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        UpdateCrosshair(player, 0f);
        var tool = player.GetBuildTool();
        bool building = tool != null && !player.IsDead();
        if (m_buildHud.activeSelf != building) m_buildHud.SetActive(building);
        if (building) SetupPieceInfo(tool.GetSelectedPiece());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPieceInfo(Piece piece)
    {
        // Sets only the name and description; Valheim's build HUD also lists the piece's resource
        // requirements.
        m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
    }

    /// The hovered piece's name; with a build tool out, the health bar of a piece with WearNTear.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // Names only a hovered piece, and bowDrawPercentage is ignored. Valheim's Hud names any
        // hovered object through its Hoverable and uses the bow draw for the crosshair.
        var piece = player.GetHoveringPiece();
        m_hoverName.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        var wnt = piece != null ? piece.GetComponent<WearNTear>() : null;
        bool show = wnt != null && player.GetBuildTool() != null;
        if (m_pieceHealthRoot.gameObject.activeSelf != show) m_pieceHealthRoot.gameObject.SetActive(show);
        if (show) m_pieceHealthBar.rectTransform.sizeDelta = new Vector2(64f * wnt.GetHealthPercentage(), 8f);
    }
}
