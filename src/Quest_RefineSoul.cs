namespace XmdsCommonQuest.Quest
{
}
