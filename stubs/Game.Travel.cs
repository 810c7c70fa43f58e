// Stand-in for the game's own assembly (global namespace): riding, sailing, beacons, runestones, vegvisirs, teleports and the skills dialog.
using System.Linq;
using UnityEngine;
// On the mount's object; the rider's input sets the speed, running drains its stamina (anything slower regenerates it) and carries mount and rider at the mount's speed.
public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { Stop, Walk, Run }
    public Speed m_speed; public float m_maxStamina = 100, m_runStaminaDrain = 10, m_staminaRegen = 5; float m_stamina = 100; Player m_rider;
    public Character GetCharacter() => GetComponent<Character>();
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    void Update() { if (m_rider = Player.GetAllPlayers().FirstOrDefault(p => p && ReferenceEquals(p.GetDoodadController(), this))) UpdateRiding(Time.deltaTime); }
    bool UpdateRiding(float dt)
    {
        var c = GetCharacter(); m_speed = m_rider.m_moveDir == Vector3.zero ? Speed.Stop : m_rider.m_run && m_stamina > 0 ? Speed.Run : Speed.Walk;
        m_stamina = m_speed == Speed.Run ? Mathf.Max(0, m_stamina - m_runStaminaDrain * dt) : Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        // Mount and rider are moved straight through their transforms, with no physics or ground
        // contact.
        if (c) { c.transform.position += m_rider.m_moveDir.normalized * ((m_speed == Speed.Run ? c.m_runSpeed : c.m_speed) * dt); m_rider.transform.position = c.transform.position; }
        return true;
    }
    public void OnUseStop(Player player) => m_speed = Speed.Stop;
}
// Steered by the player controlling it (m_speed, m_rudderValue). Sails push along the heading by the wind's angle (EnvMan.m_windDir), oars row at m_backwardForce; the rudder turns the heading with speed.
public class Ship : MonoBehaviour, IDoodadController
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    public Speed m_speed; public float m_rudderValue, m_sailForceFactor = 2, m_rudderSpeed = .5f, m_backwardForce = .5f, m_angularDamping = .3f, m_waterImpactDamage = 10, m_dampingForward = .05f;
    float m_rudder, m_turn; Vector3 m_forward = new(0, 0, 1), m_velocity;
    public float GetSpeed() => Vector3.Dot(m_velocity, m_forward);
    public Speed GetSpeedSetting() => m_speed;
    public float GetWindAngleFactor() => (1 + Vector3.Dot(m_forward, EnvMan.instance ? EnvMan.instance.m_windDir.normalized : m_forward)) / 2;
    public bool IsSailUp() => m_speed >= Speed.Half;
    public float GetRudderValue() => m_rudderValue;
    public float GetRudder() => m_rudder;
    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    public Vector3 GetSailForce(float sailSize, float dt) => m_forward * (sailSize * GetWindAngleFactor() * m_sailForceFactor);
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        float dt = fixedDeltaTime; m_rudder = Mathf.Clamp(m_rudderValue, m_rudder - m_rudderSpeed * dt, m_rudder + m_rudderSpeed * dt);
        m_turn = (m_turn + m_rudder * GetSpeed() * dt) * (1 - m_angularDamping * dt); float s = Mathf.Sin(m_turn * dt), c = Mathf.Cos(m_turn * dt);
        m_forward = new Vector3(m_forward.x * c + m_forward.z * s, 0, m_forward.z * c - m_forward.x * s);
        var sail = GetSailForce(m_speed == Speed.Full ? 1 : .5f, dt); if (IsSailUp()) m_velocity += sail * dt; else if (m_speed != Speed.Stop) m_velocity += m_forward * ((m_speed == Speed.Back ? -m_backwardForce : m_backwardForce) * dt);
        // Position is integrated here without a Rigidbody, water or buoyancy, and the heading
        // stays flat, unlike the game's physics-driven ship.
        m_velocity = m_velocity * (1 - m_dampingForward * dt); transform.position += m_velocity * dt;
    }
}
public class Beacon : MonoBehaviour
{
    float m_range = 20;
    public static Beacon FindClosestBeaconInRange(Vector3 point) => FindObjectsOfType<Beacon>().Where(b => Vector3.Distance(b.transform.position, point) < b.m_range).OrderBy(b => Vector3.Distance(b.transform.position, point)).FirstOrDefault();
}
public class RuneStone : MonoBehaviour { public string m_text = ""; public bool Interact(Humanoid character, bool hold, bool alt) { if (hold) return false; (character as Player)?.Message(MessageHud.MessageType.Center, m_text); return true; } }
/// <summary>
/// Pins a fixed m_location; the game searches the world for the location to reveal.
/// </summary>
public class Vegvisir : MonoBehaviour { public string m_pinName = ""; public Vector3 m_location; public bool Interact(Humanoid character, bool hold, bool alt) { if (hold || !Minimap.instance) return false; Minimap.instance.AddPin(m_location, Minimap.PinType.Icon4, m_pinName, true, false); return true; } }
public class Teleport : MonoBehaviour { public Vector3 m_target; public bool Interact(Humanoid character, bool hold, bool alt) { if (hold) return false; character.transform.position = m_target; return true; } }
public class SkillsDialog : MonoBehaviour { public void Setup(Player player) => gameObject.SetActive(true); }
