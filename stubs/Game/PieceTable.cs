// Stand-in for the game's PieceTable (Valheim): the pieces a build tool can place, and the one
// selected.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    /// Stand-in extra: the selected piece's index (the game's build menu sets it).
    public int m_selectedPiece;

    public Piece GetSelectedPiece() =>
        m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece].GetComponent<Piece>() : null;

    /// Stand-in extra: selects the piece with that prefab name.
    public bool SetSelectedPiece(string prefabName)
    {
        int i = m_pieces.FindIndex(p => p.name == prefabName);
        if (i >= 0) m_selectedPiece = i;
        return i >= 0;
    }
}
