// Stand-in for the other plug-in that VikingMastery names as a soft dependency (blacks7ar.MagicPlugin), which can't be had here:
// its group heal, the type MagicPluginBridge looks for. Its heal staff BMP_HealStaff and the staff's area BMP_Staff_Heal_AOE are made with the world (StandInWorld).
namespace MagicPlugin.SE
{
    // Heals its character by m_heal once, on its first update.
    public class HealGroup : StatusEffect
    {
        public float m_heal = 10;
        public override void UpdateStatusEffect(float dt) { if (m_time == 0) m_character.Heal(m_heal, true); base.UpdateStatusEffect(dt); }
    }
}
