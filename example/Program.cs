// Does the game server's part for the quest scripts: registers them, builds one zone and gives its player quests.
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using XmdsCommon.Plugin;
using XmdsCommonServer.Plugin.Quest;
using XmdsCommonServer.Plugin.Quest.Database;

// Registration fills one static table that every zone's adapter reads, so it has to run before any
// AcceptQuest. A quest whose ID and type both match nothing registered starts no script.
QuestAdapter.Register(typeof(XmdsCommonQuest.Quest.Quest_123).Assembly);

// Scene ID 10 matches the "scene" attribute of the refine quest below. The tests show that this
// script removes itself at once in any other scene.
InstanceZone zone = new InstanceZone(10);
// The InstancePlayer constructor reads template 1, so it must be in the table before the player is
// built.
zone.UnitTemplates[1] = new UnitInfo { TemplateID = 1, MaxHP = 1000 };
zone.UnitTemplates[100500] = new UnitInfo { TemplateID = 100500, MaxHP = 500, MoveSpeedSEC = 4, BodySize = 1 };
zone.ItemTemplates[7] = new ItemInfo { Properties = new XmdsItemProperties { RefineSoulRadius = 8, RefineSoulSpell = 1, RefineSuccessEffect = "refine_success" } };
// The escort script looks these regions up by name. A region is a circle of Radius around X,Y, and
// a unit counts as inside once its distance from the centre is at most Radius.
zone.Flags["start"] = new ZoneRegion { Radius = 2 };
zone.Flags["rg1"] = new ZoneRegion { X = 20, Radius = 2 };
zone.Flags["rg2"] = new ZoneRegion { X = 40, Radius = 2 };
zone.Flags["finish_region"] = new ZoneRegion { X = 60, Radius = 2 };
zone.Flags["monster_region1"] = new ZoneRegion { X = 25, Y = 10, Radius = 5 };
zone.Flags["monster_region2"] = new ZoneRegion { X = 45, Y = 10, Radius = 5 };
// The route ends at X 60, the centre of finish_region, so a walker that reaches the end of it also
// enters that region.
zone.Flags["waypoint"] = new WayPoint { X = 60 };
InstancePlayer player = new InstancePlayer(zone, 1, "player-1") { Force = 1 };

zone.QuestAdapter.AcceptQuest(player, new QuestData { ID = "123" });
int seen = zone.Objects.Count;
// Each pass advances the zone by 100 ms. The loop ends only when the script writes a Result into
// the quest data.
for (int ms = 100; player.GetQuest("123").Result == null; ms += 100)
{
    zone.Update(100);
    // New units are appended to Objects, so a count above the last one seen means a wave has
    // spawned, and Last() is one of its units. ms / 1000 is integer division, so 9500 ms prints
    // 9s.
    if (zone.Objects.Count > seen)
    {
        InstanceUnit unit = (InstanceUnit)zone.Objects.Last();
        Console.WriteLine($"{ms / 1000}s: wave of {zone.Objects.Count - seen} units of template {unit.Info.TemplateID}, force {unit.Force}, at {unit.X},{unit.Y}");
        seen = zone.Objects.Count;
    }
}
Console.WriteLine($"quest 123 {player.GetQuest("123").Result}");

// No script is registered under the ID "refine-1", so the Refine type picks the script.
zone.QuestAdapter.AcceptQuest(player, new QuestData { ID = "refine-1", Type = XmdsQuestData.TaskType.Refine, Attributes = { ["scene"] = "10", ["target"] = "101:102", ["refine_id"] = "7" } });
zone.QuestAdapter.AcceptQuest(player, new QuestData { ID = "demons-1", Type = XmdsQuestData.TaskType.ConqueringtheDemons });
// The escort script has already removed itself when it ended, so only scripts from the last two
// quests can be listed here.
foreach (QuestScript script in player.Scripts)
{
    Console.WriteLine($"quest {script.QuestID} started {script.GetType().Name}");
}
