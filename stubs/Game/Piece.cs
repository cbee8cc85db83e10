// Stand-in for the game's Piece (Valheim): a build piece with its resources and the crafting
// station it needs nearby.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public Requirement[] m_resources = new Requirement[0];

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;

        /// The amount for a quality level: the base amount at level 1, per level above it.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
