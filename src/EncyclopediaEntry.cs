/*
 * Stores an encyclopedia entry's title, body and tags, all plain strings set by the constructor.
 */
namespace RiverOfHistory
{
    /// <summary>
    /// 百科知识条目
    /// </summary>
    public class EncyclopediaEntry
    {
        public string Title;
        public string Body;
        public string Tags;
        public EncyclopediaEntry(string t, string b, string tags) { Title = t; Body = b; Tags = tags; }
    }
}
