/*
 * Runs an escort quest: OnStart brings the player into the AOI, spawns a friendly NPC that follows
 * a waypoint route at half speed, and sets one-shot region listeners on that NPC. Entering rg1 or
 * rg2 spawns five hostile units each, the NPC's death fails the quest, and reaching finish_region
 * accomplishes it.
 */
namespace XmdsCommonQuest.Quest
{
    using CommonAI.Zone.Instance;
    using CommonLang.Vector;
    using CommonLang.Util;
    using CommonAI.Zone.ZoneEditor;
    using XmdsCommonServer.Plugin.Quest;
    using XmdsCommonServer.Plugin;
    using XmdsCommon.Plugin;
    using CommonLang;
    using XmdsCommonServer.Plugin.Quest.Database;
    using CommonAI.Zone;

    /// <summary>
    /// 支线: 123.引路任务
    /// 任务描述: 创建NPC，保护着NPC沿路线走到终点。
    /// 
    /// NPC经过第一个区域，出现怪物 x 5，经过第二个区域，又出现怪物 x 5
    /// NPC死亡则任务失败，NPC走到终点区域则任务完成
    /// </summary>

    [QuestListen("123")]
    public class Quest_123 : QuestScript
    {
        /// <summary>
        /// Both template ids hold the same value, so the escort and the enemies come from one
        /// template and differ only by force.
        /// </summary>
        const int NPC_ID = 100500;
        const int MONSTER_ID = 100500;

        protected override void OnDispose()
        {
            PlayerLeaveAOI();
        }

        protected override void OnStart()
        {
            PlayerEnterAOI(false, false);

            ZoneRegion rgWalkMonster = Zone.getFlagAs<ZoneRegion>("rg1");
            ZoneRegion rgWalkMonster2 = Zone.getFlagAs<ZoneRegion>("rg2");
            ZoneRegion rgFinished = Zone.getFlagAs<ZoneRegion>("finish_region");

            InstanceUnit npc = AddUnitInRegion("start", NPC_ID, Player.Force, true, "NPC", 0, "waypoint");

            npc.SetMaxHP(10000, true);
            // Halves the current per-second speed; a speed of 4 becomes 2.
            npc.SetMoveSpeed(npc.MoveSpeedSEC / 2f);

            npc.OnDead += (InstanceUnit u, InstanceUnit attacker) =>
            {
                QuestFailed("NPC死亡");
            };

            // 在区域中新建怪物
            rgWalkMonster.ListenUnitEnterOnce(npc, (rg, u) => { AddUnitsInRegion("monster_region1", MONSTER_ID, 5, Player.Force + 1); });
            // Player.Force + 1 puts each batch of five monsters on a force other than the player's
            // and the NPC's.
            rgWalkMonster2.ListenUnitEnterOnce(npc, (rg, u) => { AddUnitsInRegion("monster_region2", MONSTER_ID, 5, Player.Force + 1); });

            rgFinished.ListenUnitEnterOnce(npc, (rg, u) => { QuestAccomplish("NPC走到终点"); });
        }
    }
}
