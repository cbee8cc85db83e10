// Stand-in for the game's Character (Valheim): a living creature with health, level, boss and
// tamed flags, and a death that drops its CharacterDrop items and removes the creature.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_speed = 2f;
    public bool m_boss;
    /// Stand-in extra: a tamed creature (the game keeps it in the ZDO).
    public bool m_tamed;
    protected int m_level = 1;
    protected bool m_dead;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    /// Sets the health; at 0 the creature dies.
    public void SetHealth(float health)
    {
        m_health = health;
        if (m_health <= 0f && !m_dead) OnDeath();
    }

    /// Stand-in extra: takes damage (the game's hit, without its damage types).
    public void Damage(float damage) => SetHealth(m_health - damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnDeath()
    {
        m_dead = true;
        var drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (IsPlayer()) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
