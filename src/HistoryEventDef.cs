/*
 * Holds one historical event's year, text and effect strings. The constructor leaves Major and Ref
 * at their defaults, true and null.
 */
namespace RiverOfHistory
{
    /// <summary>
    /// 历史事件定义(纯数据,无游戏逻辑)
    /// </summary>
    public class HistoryEventDef
    {
        public int Year;            // 公元纪年(负数=公元前)
        public string Title;
        public string Body;
        public string[] Effects;
        public bool Major = true;
        public string Ref;
        public HistoryEventDef(int year, string title, string body, params string[] effects)
        { Year = year; Title = title; Body = body; Effects = effects; }
    }
}
