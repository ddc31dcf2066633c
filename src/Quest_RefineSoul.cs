/*
 * Drives a soul-refining quest as a state machine whose State setter runs side effects on each
 * assignment. OnStart checks the scene, the completion flag and the item template, parses the
 * target monster ids and enters PutReady. A PutRefineItemAction then drops the item in front of
 * the player and moves to Progress. Qualifying kills near the item add progress, a non-empty
 * killed status moves to GetReady, and picking the item up completes the quest. A 3-second timer
 * and the item's removal event send the quest back to PutReady when the player strays too far or
 * the item disappears.
 */
using System;
using System.Collections.Generic;
using CommonAI.Zone;
using CommonAI.Zone.Formula;
using CommonAI.Zone.Helper;
using CommonAI.Zone.Instance;
using CommonAI.Zone.ZoneEditor;
using CommonLang;
using CommonLang.Vector;
using CommonLang.Util;
using XmdsCommon.Message;
using XmdsCommon.Plugin;
using XmdsCommonServer.Plugin;
using XmdsCommonServer.Plugin.Quest;
using XmdsCommonServer.Plugin.Quest.Database;

namespace XmdsCommonQuest.Quest
{
    /// <summary>
    /// 战魂炼化任务
    /// 在范围内击杀目标怪物汇聚成魂，条件达到以后捡起物品，任务完成
    /// </summary>
    [QuestTypeListen(XmdsQuestData.TaskType.Refine)]
    class Quest_RefineSoul : QuestScript
    {
        public static int CheckIntervalMS = 3000;
        public static int OutDistanceOffset = 10;

        public const string Attribute_Quality = "refine_quality";
        public const string Attribute_Name = "refine_name";
        public const string Attribute_ID = "refine_id";
        public const string Attribute_Killed = "refine_killed";

        /// <summary>
        /// Null until placed and reset by the item's removal event; most handlers check it before
        /// use.
        /// </summary>
        private InstanceItem mRefineItem;
        public int mRefineItemTemplateID;
        /// <summary>
        /// Template ids parsed from the quest target; only kills of these count, and GetReady
        /// clears the list.
        /// </summary>
        private List<int> mTargetMasters;
        private TimeTaskMS mRefineTimeTask;
        private RefineState mRefineState;

        public enum RefineState
        {
            None,                               // 自由状态，未开始
            PutReady,                           // 放置准备状态
            Progress,                           // 魂聚集状态
            GetReady,                           // 获取物品状态
            Complete,                           // 整项任务完成
        }

        void SendRefineSeekEvent()
        {
            ChangeQuestSeekB2C mes = new ChangeQuestSeekB2C();
            mes.SeekInfo = string.Format("{0},{1}", mRefineItem.X, mRefineItem.Y);
            mes.QuestID = QuestID;
            Player.queueEvent(mes, false);

            Virtual.SendMsgToClient("refineItem_blink");
        }
        public RefineState State
        {
            get
            {
                return mRefineState;
            }

            // Assigning runs the state's side effects even when the value is unchanged: PutReady
            // removes any placed item, Progress notifies the client, GetReady plays the success
            // effect and points the client at the item, and Complete reports the sub-state and
            // drops this script.
            set
            {
                mRefineState = value;
                switch(mRefineState)
                {
                    case RefineState.PutReady:
                        {
                            RemoveRefineItem();
                            break;
                        }
                    case RefineState.Progress:
                        {
                            Virtual.SendMsgToClient("set_soul");
                            break;
                        }
                    case RefineState.GetReady:
                        {
                            // Reads mRefineItem directly; OnStatusChanged only enters GetReady
                            // while it is set.
                            XmdsItemProperties pp = mRefineItem.Info.Properties as XmdsItemProperties;
                            if (pp.RefineSuccessEffect != null)
                            {
                                UnitEffectEvent ef = new UnitEffectEvent(mRefineItem.ID, pp.RefineSuccessEffect);
                                mRefineItem.Parent.queueObjectEvent(mRefineItem, ef, false);
                            }
                            // With the list empty, the Count check in Player_OnAttack rejects
                            // every later kill.
                            mTargetMasters.Clear();

                            SendRefineSeekEvent();

                            break;
                        }
                    case RefineState.Complete:
                        {
                            Zone.QuestAdapter.DoUpdateQuestStatus(Player.PlayerUUID, QuestID, XmdsQuestData.Attribute_SubState, "1");
                            // 子任务完成后移除本任务系统
                            Player.RemoveQuestScript(QuestID);
                            break;
                        }
                }
            }
        }
    
        public override bool TryDoAction(ObjectAction act)
        {
            // Consumed only in PutReady, so a second put while an item is out returns false and
            // leaves the first item in place.
            if (act is PutRefineItemAction && State == RefineState.PutReady)
            {
                mRefineItem = Zone.AddItem(mRefineItemTemplateID, CalcNextRefineItemPos());
                // These hooks let the item's removal restart placement and limit pickup to this
                // quest's player.
                mRefineItem.OnObjectRemoved += MRefineItem_OnObjectRemoved;
                mRefineItem.OnTryPickItem += MRefineItem_OnTryPickItem;
                State = RefineState.Progress;
                return true;
            }
            return false;
        }

        private Vector2 CalcNextRefineItemPos()
        {
            // The drop point is the player's position moved 3 units along the facing direction.
            Vector2 pos = new Vector2(Player.X, Player.Y);
            // 前方3米
            MathVector.movePolar(pos, Player.Direction, 3);
            return pos;
        }

        private void RemoveRefineItem()
        {
            if (mRefineItem != null)
            {
                Zone.RemoveObjectByID(mRefineItem.ID);
            }
        }

        private void RefineItem_Tick(TimeTaskMS task)
        {
            // Skips while no item is out and once the souls are gathered, so walking away in
            // GetReady keeps the item.
            if(mRefineItem==null || State == RefineState.GetReady)
            {
                return;
            }
            XmdsItemProperties pp = mRefineItem.Info.Properties as XmdsItemProperties;
            float distance = CMath.getDistance(Player.X, Player.Y, mRefineItem.X, mRefineItem.Y);
            // With a RefineSoulRadius of 8 and the offset of 10, standing 18.5 away resets the
            // quest to PutReady, which removes the item; at exactly 18 it stays.
            if ((pp.RefineSoulRadius + OutDistanceOffset) < distance)
            {
                State = RefineState.PutReady;
            }
        }

        private void MRefineItem_OnObjectRemoved(InstanceZoneObject obj)
        {
            mRefineItem = null;
            // Only a removal during Progress sends get_soul and restarts placement; removals in
            // other states just clear the reference.
            if(State == RefineState.Progress)
            {
                Virtual.SendMsgToClient("get_soul");
                State = RefineState.PutReady;
            }
        }

        private bool MRefineItem_OnTryPickItem(InstanceItem item, InstanceUnit unit)
        {
            return unit == Player;
        }

        protected override void OnDispose()
        {
            // The handlers are attached only on the path where OnStart reaches PutReady, which
            // leaves State above None, so None means there is nothing to detach.
            if (State != RefineState.None)
            {
                Player.OnAttack -= Player_OnAttack;
                Player.OnGotInstanceItem -= Player_OnGotInstanceItem;
            }
            RemoveRefineItem();

            if (mRefineTimeTask != null)
            {
                mRefineTimeTask.Stop();
            }
        }

        protected override void OnStart()
        {
            // 检查任务所在场景
            QuestData pd = Player.GetQuest(QuestID);
            int sceneID = XmdsQuestData.GetTargetSceneID(pd);
            string templateIDString = pd.Attributes.Get(Attribute_ID);
            // The script stays only when the quest targets this scene, its target is not complete,
            // and refine_id parses as an int into the template id.
            if(sceneID== Zone.Data.GetID() && !XmdsQuestData.IsTargetComplete(pd) && int.TryParse(templateIDString, out mRefineItemTemplateID) )
            {
                // 解析要杀死的目标
                string target = XmdsQuestData.GetTarget(pd);
                // A target such as "1001:abc:1003" yields [1001, 1003]; pieces that do not parse
                // are skipped.
                string[] monsterIDs = target.Split(':');
                mTargetMasters = new List<int>();
                for(int i=0;i< monsterIDs.Length;++i)
                {
                    int id = 0;
                    if(int.TryParse(monsterIDs[i], out id))
                    {
                        mTargetMasters.Add(id);
                    }
                }

                // 初始化状态
                State = RefineState.PutReady;
                Player.OnAttack += Player_OnAttack;
                Player.OnGotInstanceItem += Player_OnGotInstanceItem;
                mRefineTimeTask = Zone.AddTimePeriodicMS(CheckIntervalMS, RefineItem_Tick);
            }
            else
            {
                // 任务不存在，直接从角色任务单元移除
                Player.RemoveQuestScript(QuestID);
            }
        }

        public override void OnStatusChanged(string key, string v)
        {
            base.OnStatusChanged(key, v);

            // A non-empty refine_killed value while the item is out switches to GetReady.
            if(mRefineItem!=null && key == Attribute_Killed && !string.IsNullOrEmpty(v))
            {
                // 生成物品
                State = RefineState.GetReady;
            }
        }

        private void Player_OnGotInstanceItem(InstanceUnit obj, InstanceItem item)
        {
            if(mRefineItem!=null)
            {
                // Picking up the placed item completes the quest only in GetReady; a pickup in any
                // other state changes nothing here.
                if(item == mRefineItem && State == RefineState.GetReady)
                {
                    State = RefineState.Complete;
                }
            }
        }

        private void Player_OnAttack(InstanceUnit obj, InstanceUnit target, int hp, AttackSource source)
        {
            // A kill counts only in Progress, when damage above 0 left the target dead and the
            // target's template is in the list.
            if (mRefineItem!=null && State == RefineState.Progress && hp>0 && target.IsDead() && mTargetMasters.Count>0 && mTargetMasters.IndexOf(target.Info.TemplateID) >= 0)
            {
                XmdsItemProperties pp = mRefineItem.Info.Properties as XmdsItemProperties;

                // The kill must overlap the soul area: the item's RefineSoulRadius circle is
                // tested against the target's body-size circle.
                bool inpick = CMath.intersectRound(mRefineItem.X, mRefineItem.Y, pp.RefineSoulRadius, target.X, target.Y, target.Info.BodySize);
                if (inpick)
                {
                    // 汇聚成魂成功
                    Zone.QuestAdapter.DoUpdateQuestStatus(Player.PlayerUUID, QuestID, XmdsQuestData.Attribute_AddProgress, "1");
                    
                    // Each counted kill adds 1 to progress and casts the soul spell from the
                    // corpse toward the item's position.
                    Zone.unitLaunchSpell(XmdsSkillType.Skill, target, pp.RefineSoulSpell, target.X, target.Y, 0, new Vector2(mRefineItem.X, mRefineItem.Y));
                }
            }
        }
       
    }
}
