// Stand-in for the game server's plug-in side (XmdsCommonServer): the quest script base, the registry that starts
// scripts by their attributes, the quest adapter and the player's quest data.
using System.Reflection;
using CommonAI.Zone;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using CommonLang.Util;
using XmdsCommonServer.Plugin.Quest.Database;

namespace XmdsCommonServer.Plugin
{
    public class XmdsVirtual
    {
        public readonly List<string> Messages = new();

        public void SendMsgToClient(string msg)
        {
            Messages.Add(msg);
        }
    }
}

namespace XmdsCommonServer.Plugin.Quest
{
    // The quest ID, or type, whose script the class is.
    public class QuestListenAttribute : Attribute
    {
        public readonly object Key;

        public QuestListenAttribute(string questID)
        {
            Key = questID;
        }

        protected QuestListenAttribute(object key)
        {
            Key = key;
        }
    }

    public class QuestTypeListenAttribute : QuestListenAttribute
    {
        public QuestTypeListenAttribute(XmdsQuestData.TaskType type) : base(type)
        {
        }
    }

    public abstract class QuestScript
    {
        public InstancePlayer Player;
        public InstanceZone Zone;
        public XmdsVirtual Virtual;
        public string QuestID;

        protected abstract void OnStart();

        protected abstract void OnDispose();

        public virtual bool TryDoAction(ObjectAction act)
        {
            return false;
        }

        public virtual void OnStatusChanged(string key, string value)
        {
        }

        internal void Start(InstancePlayer player, string questID)
        {
            Player = player;
            Zone = player.Parent;
            Virtual = player.Virtual;
            QuestID = questID;
            player.Scripts.Add(this);
            OnStart();
        }

        internal void Dispose()
        {
            OnDispose();
        }

        protected void PlayerEnterAOI(bool a, bool b)
        {
            Player.InAOI = true;
        }

        protected void PlayerLeaveAOI()
        {
            Player.InAOI = false;
        }

        protected InstanceUnit AddUnitInRegion(string region, int templateID, int force, bool show, string name, int level, string wayPoint)
        {
            ZoneRegion rg = Zone.getFlagAs<ZoneRegion>(region);
            return new InstanceUnit(Zone, templateID, rg.X, rg.Y) { Force = force, Name = name, Route = Zone.getFlagAs<WayPoint>(wayPoint) };
        }

        protected void AddUnitsInRegion(string region, int templateID, int count, int force)
        {
            for (int i = 0; i < count; i++)
            {
                AddUnitInRegion(region, templateID, force, false, null, 0, null);
            }
        }

        protected void QuestAccomplish(string reason)
        {
            End("accomplished: " + reason);
        }

        protected void QuestFailed(string reason)
        {
            End("failed: " + reason);
        }

        private void End(string result)
        {
            Player.GetQuest(QuestID).Result = result;
            Player.RemoveQuestScript(QuestID);
        }
    }

    public class QuestAdapter
    {
        private static readonly Dictionary<object, Type> scripts = new();
        private readonly InstanceZone zone;

        public QuestAdapter(InstanceZone zone)
        {
            this.zone = zone;
        }

        public static void Register(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                foreach (QuestListenAttribute listen in type.GetCustomAttributes<QuestListenAttribute>())
                {
                    scripts[listen.Key] = type;
                }
            }
        }

        // Starts the quest's script: the one for its ID, else the one for its type.
        public void AcceptQuest(InstancePlayer player, QuestData quest)
        {
            player.Quests.Add(quest);
            Type type;
            if (scripts.TryGetValue(quest.ID, out type) || scripts.TryGetValue(quest.Type, out type))
            {
                ((QuestScript)Activator.CreateInstance(type)).Start(player, quest.ID);
            }
        }

        public void DoUpdateQuestStatus(string playerUUID, string questID, string key, string value)
        {
            InstancePlayer player = zone.Objects.OfType<InstancePlayer>().First(p => p.PlayerUUID == playerUUID);
            HashMap<string, string> attributes = player.GetQuest(questID).Attributes;
            attributes[key] = key == XmdsQuestData.Attribute_AddProgress ? (int.Parse(attributes.Get(key) ?? "0") + int.Parse(value)).ToString() : value;
            player.Scripts.Find(s => s.QuestID == questID)?.OnStatusChanged(key, value);
        }
    }
}

namespace XmdsCommonServer.Plugin.Quest.Database
{
    public class QuestData
    {
        public string ID;
        public XmdsQuestData.TaskType Type;
        public string Result;
        public readonly HashMap<string, string> Attributes = new();
    }

    public static class XmdsQuestData
    {
        public enum TaskType
        {
            Refine,
            ConqueringtheDemons,
        }

        public const string Attribute_SubState = "sub_state";
        public const string Attribute_AddProgress = "progress";

        public static int GetTargetSceneID(QuestData quest)
        {
            return int.Parse(quest.Attributes.Get("scene"));
        }

        public static bool IsTargetComplete(QuestData quest)
        {
            return quest.Attributes.Get(Attribute_SubState) == "1";
        }

        public static string GetTarget(QuestData quest)
        {
            return quest.Attributes.Get("target");
        }
    }
}
