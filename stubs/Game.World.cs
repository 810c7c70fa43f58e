// Stand-in for the game's own assembly (global namespace): prefab registries, environment, the game session and the minimap.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new(); public List<StatusEffect> m_StatusEffects = new();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
    StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.name.GetStableHashCode() == nameHash);
}
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public float m_dayLengthSec = 1200; public Vector3 m_windDir = new(1, 0, 0);
    void Awake() => instance = this;
    int GetDay() => (int)(Time.time / m_dayLengthSec);
}
public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public static bool m_noMap;
    void Awake() => instance = this;
    /// <summary>
    /// Only writes the local player into a new package that is then dropped; no profile reaches
    /// disk, and both flags are ignored.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool closeSession) { if (Player.m_localPlayer) Player.m_localPlayer.Save(new ZPackage()); }
}
// The map is a grid of m_pixelSize-metre pixels around the origin; Update explores around the local player.
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked; public long m_ownerID; }
    public static Minimap instance { get; private set; }
    public float m_pixelSize = 12, m_exploreRadius = 100; public List<PinData> m_pins = new(); HashSet<(int, int)> m_explored = new();
    void Awake() { instance = this; m_pins = new(); m_explored = new(); }
    void Update() { if (Player.m_localPlayer) Explore(Player.m_localPlayer.transform.position, m_exploreRadius); }
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default) { var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID }; m_pins.Add(pin); return pin; }
    public bool Explore(int x, int y) => m_explored.Add((x, y));
    public void Explore(Vector3 p, float radius)
    {
        int cx = Mathf.FloorToInt(p.x / m_pixelSize), cy = Mathf.FloorToInt(p.z / m_pixelSize), r = (int)(radius / m_pixelSize);
        // Explored cells are kept as a set of pixel pairs, with no map texture and no bounds.
        for (int x = cx - r; x <= cx + r; x++) for (int y = cy - r; y <= cy + r; y++) if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) Explore(x, y);
    }
}
