using System;

namespace rendaVio.Event
{
    /// <summary>
    /// 事件发布名(主题的最后一段)
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TransportEventAttribute : Attribute
    {
        public TransportEventAttribute(string pubName)
        {
            PubName = pubName;
        }

        public string PubName { get; }
    }
}
