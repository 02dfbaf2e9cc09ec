/*
 * Holds three strings, topic, key and value, with no behavior of its own.
 */
namespace EvroZa.Util
{
    public class ProgressParam
    {
        public string m_topic;
        public string m_key;
        public string m_value;
    }
}
