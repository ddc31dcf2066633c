// Stand-in for the game's shared plug-in data (XmdsCommon): the message, action and item properties the quest
// scripts use.
namespace XmdsCommon.Message
{
    public class ChangeQuestSeekB2C
    {
        public string SeekInfo;
        public string QuestID;
    }

    // The player's request to place the refine item.
    public class PutRefineItemAction : CommonAI.Zone.ObjectAction
    {
    }
}

namespace XmdsCommon.Plugin
{
    public class XmdsItemProperties
    {
        public float RefineSoulRadius;
        public int RefineSoulSpell;
        public string RefineSuccessEffect;
    }

    public enum XmdsSkillType
    {
        Skill,
    }
}
