// The start: a console host doing BepInEx's and the game's part for the plug-in, on the stand-in in stubs/.
using UnityEngine;
public static class Host
{
    // BepInEx loads the plug-in at game start: a GameObject gets the Plugin component, and Awake runs.
    public static VikingMastery.Plugin Load(string configPath) { StandInEngine.Clear(); BepInEx.Paths.ConfigPath = configPath; return new GameObject("BepInEx_Manager").AddComponent<VikingMastery.Plugin>(); }
    // The game then makes its world and puts the local player with a character into it.
    public static Player Enter(long playerId, string name, string record = null, bool server = true)
    {
        StandInWorld.Create(server);
        var player = StandInWorld.SpawnPlayer(playerId, name, Vector3.zero);
        foreach (var skill in new[] { Skills.SkillType.Swords, Skills.SkillType.Run, Skills.SkillType.Blocking }) player.GetSkills().SetSkillLevel(skill, 40);
        if (record != null) player.m_customData[VikingMastery.Plugin.Id] = record;
        return player;
    }
    public static void Frames(int count) { for (int i = 0; i < count; i++) StandInEngine.Frame(); }
}
