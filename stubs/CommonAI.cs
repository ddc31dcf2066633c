// Stand-in for the zone engine (CommonAI): a plain zone of units, items, regions, routes and timers, enough for
// the quest scripts to run. No client, renderer or combat is rebuilt; what would reach them is kept in lists.
using CommonAI.Zone;
using CommonAI.Zone.Formula;
using CommonAI.Zone.Helper;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using CommonLang;
using CommonLang.Vector;
using XmdsCommon.Plugin;
using XmdsCommonServer.Plugin;
using XmdsCommonServer.Plugin.Quest;
using XmdsCommonServer.Plugin.Quest.Database;

namespace CommonAI.Zone
{
    public class ObjectAction
    {
    }

    public class UnitEffectEvent
    {
        public readonly uint ObjectID;
        public readonly string Effect;

        public UnitEffectEvent(uint objectID, string effect)
        {
            ObjectID = objectID;
            Effect = effect;
        }
    }

    // Unit and item templates: the host's game data, which its zone keeps in a table.
    public class UnitInfo
    {
        public int TemplateID;
        public float BodySize;
        public float MoveSpeedSEC;
        public int MaxHP;
    }

    public class ItemInfo
    {
        public object Properties;
    }
}

namespace CommonAI.Zone.Formula
{
    public class AttackSource
    {
    }
}

namespace CommonAI.Zone.Helper
{
    public class TimeTaskMS
    {
        private readonly int intervalMS;
        private readonly Action<TimeTaskMS> task;
        private int passedMS;
        internal bool Stopped;

        internal TimeTaskMS(int intervalMS, Action<TimeTaskMS> task)
        {
            this.intervalMS = intervalMS;
            this.task = task;
        }

        public void Stop()
        {
            Stopped = true;
        }

        internal void Update(int ms)
        {
            for (passedMS += ms; passedMS >= intervalMS && !Stopped; passedMS -= intervalMS)
            {
                task(this);
            }
        }
    }
}

namespace CommonAI.Zone.ZoneEditor
{
    public class SceneData
    {
        public int ID;

        public int GetID()
        {
            return ID;
        }
    }

    public class WayPoint
    {
        public float X;
        public float Y;
        public WayPoint Next;
    }

    public class ZoneRegion
    {
        public float X;
        public float Y;
        public float Radius;
        private readonly List<(InstanceUnit Unit, Action<ZoneRegion, InstanceUnit> Action)> listeners = new();

        public void ListenUnitEnterOnce(InstanceUnit unit, Action<ZoneRegion, InstanceUnit> action)
        {
            listeners.Add((unit, action));
        }

        internal void Update()
        {
            foreach (var listener in listeners.ToArray())
            {
                if (CMath.getDistance(X, Y, listener.Unit.X, listener.Unit.Y) <= Radius)
                {
                    listeners.Remove(listener);
                    listener.Action(this, listener.Unit);
                }
            }
        }
    }
}

namespace CommonAI.Zone.Instance
{
    public class InstanceZoneObject
    {
        public readonly InstanceZone Parent;
        public readonly uint ID;
        public float X;
        public float Y;
        public event Action<InstanceZoneObject> OnObjectRemoved;

        public InstanceZoneObject(InstanceZone parent, float x, float y)
        {
            Parent = parent;
            ID = ++parent.LastID;
            X = x;
            Y = y;
            parent.Objects.Add(this);
        }

        internal void Removed()
        {
            OnObjectRemoved?.Invoke(this);
        }
    }

    public class InstanceUnit : InstanceZoneObject
    {
        public readonly UnitInfo Info;
        public int Force;
        public string Name;
        public int HP;
        public int MaxHP;
        public float MoveSpeedSEC;
        public WayPoint Route;
        public event Action<InstanceUnit, InstanceUnit> OnDead;
        public event Action<InstanceUnit, InstanceUnit, int, AttackSource> OnAttack;
        public event Action<InstanceUnit, InstanceItem> OnGotInstanceItem;

        public InstanceUnit(InstanceZone parent, int templateID, float x, float y) : base(parent, x, y)
        {
            Info = parent.UnitTemplates[templateID];
            HP = MaxHP = Info.MaxHP;
            MoveSpeedSEC = Info.MoveSpeedSEC;
        }

        public void SetMaxHP(int hp, bool full)
        {
            MaxHP = hp;
            if (full)
            {
                HP = hp;
            }
        }

        public void SetMoveSpeed(float speed)
        {
            MoveSpeedSEC = speed;
        }

        public bool IsDead()
        {
            return HP <= 0;
        }

        // The host's hit and pick, by this unit.
        public void Attack(InstanceUnit target, int hp)
        {
            bool alive = !target.IsDead();
            target.HP = Math.Max(0, target.HP - hp);
            if (alive && target.IsDead())
            {
                target.OnDead?.Invoke(target, this);
            }
            OnAttack?.Invoke(this, target, hp, new AttackSource());
        }

        public void PickItem(InstanceItem item)
        {
            if (item.TryPick(this))
            {
                OnGotInstanceItem?.Invoke(this, item);
                Parent.RemoveObjectByID(item.ID);
            }
        }

        internal void Move(int ms)
        {
            if (Route == null || IsDead())
            {
                return;
            }
            float distance = CMath.getDistance(X, Y, Route.X, Route.Y);
            float step = MoveSpeedSEC * ms / 1000f;
            if (distance <= step)
            {
                X = Route.X;
                Y = Route.Y;
                Route = Route.Next;
            }
            else
            {
                X += (Route.X - X) * step / distance;
                Y += (Route.Y - Y) * step / distance;
            }
        }
    }

    public class InstancePlayer : InstanceUnit
    {
        public readonly string PlayerUUID;
        public float Direction;
        public bool InAOI;
        public readonly XmdsVirtual Virtual = new();
        public readonly List<QuestData> Quests = new();
        public readonly List<QuestScript> Scripts = new();
        public readonly List<object> Events = new();

        public InstancePlayer(InstanceZone parent, int templateID, string playerUUID) : base(parent, templateID, 0, 0)
        {
            PlayerUUID = playerUUID;
        }

        public QuestData GetQuest(string questID)
        {
            return Quests.Find(q => q.ID == questID);
        }

        public void RemoveQuestScript(string questID)
        {
            QuestScript script = Scripts.Find(s => s.QuestID == questID);
            if (script != null)
            {
                Scripts.Remove(script);
                script.Dispose();
            }
        }

        public void queueEvent(object evt, bool force)
        {
            Events.Add(evt);
        }

        // The player's action, offered first to the quest scripts.
        public bool DoAction(ObjectAction act)
        {
            return Scripts.ToArray().Any(s => s.TryDoAction(act));
        }
    }

    public class InstanceItem : InstanceZoneObject
    {
        public readonly ItemInfo Info;
        public event Func<InstanceItem, InstanceUnit, bool> OnTryPickItem;

        public InstanceItem(InstanceZone parent, ItemInfo info, float x, float y) : base(parent, x, y)
        {
            Info = info;
        }

        internal bool TryPick(InstanceUnit unit)
        {
            return OnTryPickItem == null || OnTryPickItem(this, unit);
        }
    }

    public class InstanceZone
    {
        public readonly SceneData Data;
        public readonly QuestAdapter QuestAdapter;
        public readonly Dictionary<int, UnitInfo> UnitTemplates = new();
        public readonly Dictionary<int, ItemInfo> ItemTemplates = new();
        public readonly Dictionary<string, object> Flags = new();
        public readonly List<InstanceZoneObject> Objects = new();
        public readonly List<object> Events = new();
        private readonly List<TimeTaskMS> tasks = new();
        internal uint LastID;

        public InstanceZone(int sceneID)
        {
            Data = new SceneData { ID = sceneID };
            QuestAdapter = new QuestAdapter(this);
        }

        public T getFlagAs<T>(string name) where T : class
        {
            return Flags.GetValueOrDefault(name ?? "") as T;
        }

        public InstanceItem AddItem(int templateID, Vector2 pos)
        {
            return new InstanceItem(this, ItemTemplates[templateID], pos.X, pos.Y);
        }

        public void RemoveObjectByID(uint id)
        {
            InstanceZoneObject obj = Objects.Find(o => o.ID == id);
            if (obj != null)
            {
                Objects.Remove(obj);
                obj.Removed();
            }
        }

        public TimeTaskMS AddTimePeriodicMS(int intervalMS, Action<TimeTaskMS> task)
        {
            TimeTaskMS time = new TimeTaskMS(intervalMS, task);
            tasks.Add(time);
            return time;
        }

        public void unitLaunchSpell(XmdsSkillType type, InstanceUnit unit, int spell, float x, float y, int param, Vector2 target)
        {
            Events.Add((unit, spell, target.X, target.Y));
        }

        public void queueObjectEvent(InstanceZoneObject obj, object evt, bool force)
        {
            Events.Add(evt);
        }

        // The zone loop: units walk their routes, regions tell who entered, time tasks run.
        public void Update(int ms)
        {
            foreach (InstanceUnit unit in Objects.OfType<InstanceUnit>().ToArray())
            {
                unit.Move(ms);
            }
            foreach (ZoneRegion region in Flags.Values.OfType<ZoneRegion>())
            {
                region.Update();
            }
            foreach (TimeTaskMS task in tasks.ToArray())
            {
                task.Update(ms);
            }
            tasks.RemoveAll(t => t.Stopped);
        }
    }
}
