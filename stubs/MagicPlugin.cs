// Stand-in for the other plug-in that VikingMastery names as a soft dependency (blacks7ar.MagicPlugin), which can't be had here:
// its group heal, the type MagicPluginBridge looks for. Its heal staff BMP_HealStaff and the staff's area BMP_Staff_Heal_AOE are made with the world (StandInWorld).
namespace MagicPlugin.SE
{
    // Heals its character by 10 once, on its first update.
    public class HealGroup : StatusEffect { public override void UpdateStatusEffect(float dt) { if (m_time == 0) m_character.Heal(10, true); base.UpdateStatusEffect(dt); } }
}
