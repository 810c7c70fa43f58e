// Stand-in for the game's own assembly (global namespace): creature AI, taming, breeding, growing up and drops.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 20; protected bool m_alerted, m_huntPlayer;
    static bool Friend(Character c) => c.m_faction == Character.Faction.Players || c.IsTamed();
    public static bool IsEnemy(Character a, Character b) => a && b && a != b && (Friend(a) != Friend(b) || a is Player pa && b is Player pb && pa.IsPVPEnabled() && pb.IsPVPEnabled());
    public bool IsAlerted() => m_alerted;
    public virtual Character GetTargetCreature() => null;
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
}
// Targets the closest enemy in view (players anywhere while hunting), runs to it (or walks to the follow target), attacks in reach, eats what it likes while hungry.
public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true; public List<ItemDrop> m_consumeItems = new(); Character m_targetCreature; GameObject m_follow;
    void Awake() => m_consumeItems = new(m_consumeItems);
    public override Character GetTargetCreature() => m_targetCreature;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    void SetTarget(Character target) => m_targetCreature = target;
    void Update()
    {
        var me = GetComponent<Character>(); if (!me || me.IsDead()) return; var p = transform.position;
        if (!m_targetCreature || m_targetCreature.IsDead()) m_targetCreature = Character.GetAllCharacters().Where(c => c && !c.IsDead() && IsEnemy(me, c) && Vector3.Distance(c.transform.position, p) < (m_huntPlayer && c.IsPlayer() ? 1e4f : m_viewRange)).OrderBy(c => Vector3.Distance(c.transform.position, p)).FirstOrDefault();
        m_alerted = m_targetCreature; var goal = m_targetCreature ? m_targetCreature.gameObject : m_follow; var to = goal ? goal.transform.position - p : Vector3.zero; to.y = 0;
        me.m_moveDir = to.magnitude > 2 ? to : Vector3.zero; me.m_run = m_targetCreature; if (goal) me.m_lookDir = to;
        if (m_targetCreature && to.magnitude <= 2 && me is Humanoid h) h.StartAttack(m_targetCreature, false);
        var tame = GetComponent<Tameable>(); if (!tame || !tame.IsHungry()) return;
        var food = FindObjectsOfType<ItemDrop>().FirstOrDefault(i => Vector3.Distance(i.transform.position, p) < 2 && m_consumeItems.Any(c => c && c.m_itemData.m_shared.m_name == i.m_itemData.m_shared.m_name));
        if (food) { Destroy(food.gameObject); tame.OnConsumedItem(food); }
    }
}
// Fed means the last feeding (ZDO, DateTime ticks) is less than m_fedDuration ago; a fed wild animal is tamed after m_tamingTime.
public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 600, m_tamingTime = 1800; float m_tameTimer;
    Character C => GetComponent<Character>(); ZDO Z => GetComponent<ZNetView>()?.GetZDO();
    public bool IsTamed() => C && C.IsTamed();
    public bool IsHungry() => Z == null || (ZNet.instance.GetTime() - new System.DateTime(Z.GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds > m_fedDuration;
    public string GetHoverText() => C.GetHoverName() + (IsTamed() ? " (Tame)" : "");
    public void Tame() { if (C && !C.IsTamed()) C.SetTamed(true); }
    public void OnConsumedItem(ItemDrop item) => Z?.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    /// <summary>
    /// Taming progress lives in a local field, so it is lost when the object is recreated. The game
    /// keeps the time left in the ZDO.
    /// </summary>
    void Update() { if (!IsTamed() && !IsHungry() && (m_tameTimer += Time.deltaTime) >= m_tamingTime) Tame(); }
}
// Every m_updateInterval: a ready, uncrowded animal with a tame partner near may get pregnant (ZDO "pregnant" = DateTime ticks); when due it gives birth.
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10, m_totalCheckRange = 10, m_partnerCheckRange = 3, m_pregnancyChance = .5f, m_pregnancyDuration = 60; public int m_maxCreatures = 4; public GameObject m_offspring; float m_timer;
    ZDO Z => GetComponent<ZNetView>()?.GetZDO();
    Character[] Near(float range) => Character.GetAllCharacters().Where(c => c && Utils.GetPrefabName(c.gameObject) == Utils.GetPrefabName(gameObject) && Vector3.Distance(c.transform.position, transform.position) < range).ToArray();
    public bool ReadyForProcreation() => GetComponent<Tameable>() is { } t && t.IsTamed() && !t.IsHungry();
    bool IsPregnant() => Z?.GetLong("pregnant") > 0;
    public bool IsDue() => IsPregnant() && (ZNet.instance.GetTime() - new System.DateTime(Z.GetLong("pregnant"))).TotalSeconds > m_pregnancyDuration;
    public void Procreate() { Z.Set("pregnant", 0L); var go = Instantiate(m_offspring, transform.position + Vector3.up, Quaternion.identity); var c = go.GetComponent<Character>(); if (c) c.SetTamed(true); }
    void Update()
    {
        if ((m_timer += Time.deltaTime) < m_updateInterval || Z == null) return; m_timer = 0;
        if (IsPregnant()) { if (IsDue()) Procreate(); }
        else if (ReadyForProcreation() && Near(m_totalCheckRange).Length < m_maxCreatures && Near(m_partnerCheckRange).Any(c => c.gameObject != gameObject && c.IsTamed()) && Random.value < m_pregnancyChance) Z.Set("pregnant", ZNet.instance.GetTime().Ticks);
    }
}
// Grows into m_grownPrefab (tame if it was) m_growTime seconds after Start.
public class Growup : MonoBehaviour
{
    public float m_growTime = 60; public GameObject m_grownPrefab; float m_spawnTime;
    public void Start() => m_spawnTime = Time.time;
    void Update()
    {
        // Age counts from this object's Start, so it restarts whenever the object is recreated.
        // The game counts from the creature's spawn time.
        if (Time.time - m_spawnTime < m_growTime || !m_grownPrefab) return;
        var c = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>(); if (c) c.SetTamed(GetComponent<Character>()?.IsTamed() == true); Destroy(gameObject);
    }
}
public class CharacterDrop : MonoBehaviour
{
    public class Drop { }
    /// <summary>
    /// No drop ever spawns here. In the game, each drop can fall when the creature dies.
    /// </summary>
    public List<Drop> m_drops = new();
    void Awake() => m_drops = new(m_drops);
}
