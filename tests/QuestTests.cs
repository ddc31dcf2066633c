/*
 * Runs the quest scripts under xUnit against a zone of scene 10 and a player of template 1. Each
 * test accepts a quest through the zone's QuestAdapter and moves time forward with zone.Update. It
 * then checks the zone's objects and events, the player's events, messages and AOI flag, and the
 * quest's attributes and result. StartEscort lays out the regions for the escort tests and Run
 * steps time in 100 ms slices. The refine tests share one QuestData whose attributes they read
 * back or change.
 */
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using XmdsCommon.Message;
using XmdsCommon.Plugin;
using XmdsCommonServer.Plugin.Quest;
using XmdsCommonServer.Plugin.Quest.Database;
using Xunit;

public class QuestTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test starts with its own
    /// empty zone and player.
    /// </summary>
    private readonly InstanceZone zone = new InstanceZone(10);
    private readonly InstancePlayer player;
    private readonly QuestData refine = new QuestData { ID = "r1", Type = XmdsQuestData.TaskType.Refine, Attributes = { ["scene"] = "10", ["target"] = "101:x:102", ["refine_id"] = "7" } };

    public QuestTests()
    {
        // Register runs in every test's constructor, but it only rewrites the same keys of the
        // static table with the same types.
        QuestAdapter.Register(typeof(XmdsCommonQuest.Quest.Quest_123).Assembly);
        // These templates have 100 HP, so one hit of 100, or two of 50, kills them.
        foreach (int id in new[] { 1, 101, 102, 103 })
        {
            zone.UnitTemplates[id] = new UnitInfo { TemplateID = id, MaxHP = 100, BodySize = 1 };
        }
        zone.UnitTemplates[100500] = new UnitInfo { TemplateID = 100500, MaxHP = 500, MoveSpeedSEC = 4 };
        zone.ItemTemplates[7] = new ItemInfo { Properties = new XmdsItemProperties { RefineSoulRadius = 8, RefineSoulSpell = 55, RefineSuccessEffect = "glow" } };
        player = new InstancePlayer(zone, 1, "p1") { Force = 1 };
    }

    [Fact]
    public void ConqueringtheDemons_starts_its_script_and_changes_nothing()
    {
        zone.QuestAdapter.AcceptQuest(player, new QuestData { ID = "d1", Type = XmdsQuestData.TaskType.ConqueringtheDemons });
        zone.Update(5000);

        Assert.Equal("Quest_ConqueringtheDemons", Assert.Single(player.Scripts).GetType().Name);
        // Besides the script, the test expects nothing else: only the player in the zone, no
        // queued events or messages, and the player still outside the AOI.
        Assert.Equal((1, 0, 0, 0, false), (zone.Objects.Count, zone.Events.Count, player.Events.Count, player.Virtual.Messages.Count, player.InAOI));
    }

    private InstanceUnit StartEscort()
    {
        // The monster regions have radius 0 and serve only as spawn points. The waypoint at X 30
        // is the centre of finish_region.
        zone.Flags["start"] = new ZoneRegion { Radius = 1 };
        zone.Flags["rg1"] = new ZoneRegion { X = 10, Radius = 1 };
        zone.Flags["rg2"] = new ZoneRegion { X = 20, Radius = 1 };
        zone.Flags["finish_region"] = new ZoneRegion { X = 30, Radius = 1 };
        zone.Flags["monster_region1"] = new ZoneRegion { X = 10, Y = 5 };
        zone.Flags["monster_region2"] = new ZoneRegion { X = 20, Y = 5 };
        zone.Flags["waypoint"] = new WayPoint { X = 30 };
        zone.QuestAdapter.AcceptQuest(player, new QuestData { ID = "123" });
        // The escort NPC is the newest object that AcceptQuest adds, so Last() picks it.
        return (InstanceUnit)zone.Objects.Last();
    }

    private void Run(int ms)
    {
        // Small steps keep movement fine enough for region checks to catch the walker. A single
        // Update(7000) would move the NPC up to 14 units in one jump (Move clamps a step at the
        // waypoint), and regions it passed over in that jump would never see it. Run(7000) is 70
        // updates.
        for (int i = 0; i < ms; i += 100)
        {
            zone.Update(100);
        }
    }

    private float[] Enemies()
    {
        // The enemies are units of template 100500 on force 2. They have no route, so each X stays
        // at the centre of its spawn region.
        return zone.Objects.OfType<InstanceUnit>().Where(u => u.Force == 2 && u.Info.TemplateID == 100500).Select(u => u.X).ToArray();
    }

    [Fact]
    public void Escort_walks_the_route_to_accomplished_with_two_waves()
    {
        InstanceUnit npc = StartEscort();

        Assert.True(player.InAOI);
        // The template gives 500 HP and speed 4, so the expected 10000 HP and speed 2 have to be
        // set on the NPC after it spawns.
        Assert.Equal((100500, 1, "NPC", 10000, 10000, 2f), (npc.Info.TemplateID, npc.Force, npc.Name, npc.HP, npc.MaxHP, npc.MoveSpeedSEC));
        Run(7000);
        // At speed 2 from X 0, the NPC is within 1 of rg1's centre at X 9, after 4.5 s, so five
        // enemies are expected at X 10 by 7 s. It reaches rg2's edge at X 19 only at 9.5 s.
        Assert.Equal(Enumerable.Repeat(10f, 5), Enemies());
        // 17 s in total: the NPC enters finish_region at X 29 after 14.5 s.
        Run(10000);

        // QuestAccomplish puts "accomplished: " in front of the script's reason.
        Assert.Equal("accomplished: NPC走到终点", player.GetQuest("123").Result);
        Assert.Equal(Enumerable.Repeat(10f, 5).Concat(Enumerable.Repeat(20f, 5)), Enemies());
        Assert.False(player.InAOI);
        Assert.Empty(player.Scripts);
    }

    [Fact]
    public void Escort_fails_when_the_NPC_dies_on_the_way()
    {
        InstanceUnit npc = StartEscort();
        Run(1000);
        // A template-101 unit at the origin takes the NPC from 10000 HP to 0 in one hit, which
        // fires OnDead once.
        new InstanceUnit(zone, 101, 0, 0).Attack(npc, 10000);
        Run(20000);

        Assert.Equal("failed: NPC死亡", player.GetQuest("123").Result);
        // After 1 s the NPC is only at X 2, well short of rg1, so no wave has spawned. The test
        // also expects none later.
        Assert.Empty(Enemies());
        Assert.False(player.InAOI);
        Assert.Empty(player.Scripts);
    }

    [Fact]
    public void Refine_places_gathers_and_is_picked_up_to_sub_state_1()
    {
        zone.QuestAdapter.AcceptQuest(player, refine);

        // A plain ObjectAction is refused. The first PutRefineItemAction is taken, and a second
        // one is refused while the item is down.
        Assert.False(player.DoAction(new ObjectAction()));
        Assert.True(player.DoAction(new PutRefineItemAction()));
        Assert.False(player.DoAction(new PutRefineItemAction()));
        InstanceItem item = Assert.Single(zone.Objects.OfType<InstanceItem>());
        Assert.Equal((3f, 0f), (item.X, item.Y));
        Assert.Equal("set_soul", Assert.Single(player.Virtual.Messages));

        // Each distance is measured from the item at (3,0). The 102 at X 12 is 9 away, exactly the
        // soul radius 8 plus body size 1. The 101 at 12.5 is 9.5 away. The 103 sits on the item.
        // The test expects progress "1", so only the 102 kill counts, and only the second 50 hit
        // kills it.
        InstanceUnit touching = new InstanceUnit(zone, 102, 12, 0);
        player.Attack(touching, 50);
        player.Attack(touching, 50);
        player.Attack(new InstanceUnit(zone, 101, 12.5f, 0), 100);
        player.Attack(new InstanceUnit(zone, 103, 3, 0), 100);
        Assert.Equal("1", refine.Attributes.Get(XmdsQuestData.Attribute_AddProgress));
        // The stub records a spell launch as a (unit, spell, x, y) tuple. Only the kill of the 102
        // unit is expected to add one.
        Assert.Equal((touching, 55, 3f, 0f), Assert.Single(zone.Events));

        // "refine_killed" is not the progress key, so DoUpdateQuestStatus stores it as given
        // before passing it to the script.
        zone.QuestAdapter.DoUpdateQuestStatus("p1", "r1", "refine_killed", "1");
        player.Attack(new InstanceUnit(zone, 101, 3, 0), 100);
        // Progress stays "1" here, so this kill near the item adds nothing.
        Assert.Equal("1", refine.Attributes.Get(XmdsQuestData.Attribute_AddProgress));
        UnitEffectEvent effect = Assert.IsType<UnitEffectEvent>(zone.Events.Last());
        Assert.Equal((item.ID, "glow"), (effect.ObjectID, effect.Effect));
        ChangeQuestSeekB2C seek = Assert.IsType<ChangeQuestSeekB2C>(Assert.Single(player.Events));
        Assert.Equal(("3,0", "r1"), (seek.SeekInfo, seek.QuestID));
        Assert.Equal("refineItem_blink", player.Virtual.Messages.Last());

        // The test expects a pick by a unit that is not the player to be refused, which leaves the
        // item in the zone.
        new InstanceUnit(zone, 101, 3, 0).PickItem(item);
        Assert.Contains(item, zone.Objects);
        // The player's pick completes the quest. It sets sub_state to "1", ends the script, and
        // PickItem removes the item from the zone.
        player.PickItem(item);
        Assert.Equal("1", refine.Attributes.Get(XmdsQuestData.Attribute_SubState));
        Assert.Empty(player.Scripts);
        Assert.DoesNotContain(item, zone.Objects);
    }

    [Fact]
    public void Refine_removes_itself_outside_its_target_scene()
    {
        // Scene 11 does not match the zone's ID 10.
        refine.Attributes["scene"] = "11";
        zone.QuestAdapter.AcceptQuest(player, refine);

        Assert.Empty(player.Scripts);
        Assert.False(player.DoAction(new PutRefineItemAction()));
        Assert.Empty(zone.Objects.OfType<InstanceItem>());
    }

    [Fact]
    public void Refine_returns_to_PutReady_when_the_player_walks_away_or_the_item_goes()
    {
        zone.QuestAdapter.AcceptQuest(player, refine);
        player.DoAction(new PutRefineItemAction());
        // The player at X 20 is 17 from the item. The item should survive 3000 ms, and then
        // another 2900 ms at X 22, and vanish only once the total reaches 6000 ms.
        player.X = 20;
        zone.Update(3000);
        Assert.Single(zone.Objects.OfType<InstanceItem>());

        player.X = 22;
        zone.Update(2900);
        Assert.Single(zone.Objects.OfType<InstanceItem>());
        zone.Update(100);
        Assert.Empty(zone.Objects.OfType<InstanceItem>());
        // When the item goes away this way, no "get_soul" message is expected.
        Assert.DoesNotContain("get_soul", player.Virtual.Messages);

        Assert.True(player.DoAction(new PutRefineItemAction()));
        // Removing the item from the zone by ID fires its OnObjectRemoved. The script is then
        // expected to send "get_soul" and accept a new placement.
        zone.RemoveObjectByID(zone.Objects.OfType<InstanceItem>().Single().ID);
        Assert.Equal("get_soul", player.Virtual.Messages.Last());
        Assert.True(player.DoAction(new PutRefineItemAction()));
    }
}
