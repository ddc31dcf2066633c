/*
 * Binds an empty quest script to the ConqueringtheDemons task type: OnStart and OnDispose do
 * nothing, so it creates no units, listeners or timers.
 */
using CommonAI.Zone.Instance;
using CommonLang.Vector;
using CommonLang.Util;
using CommonAI.Zone.ZoneEditor;
using XmdsCommonServer.Plugin.Quest;
using XmdsCommonServer.Plugin;
using XmdsCommon.Plugin;
using CommonLang;
using XmdsCommonServer.Plugin.Quest.Database;

namespace XmdsCommonQuest.Quest
{
    /// <summary>
    /// 斩杀恶魔
    /// </summary>
    [QuestTypeListen(XmdsQuestData.TaskType.ConqueringtheDemons)]
    class Quest_ConqueringtheDemons : QuestScript
    {
        protected override void OnDispose()
        {
        }

        protected override void OnStart()
        {
        }

    }
}
