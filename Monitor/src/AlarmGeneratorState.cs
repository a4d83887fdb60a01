using System;
using LibDcAgent;

namespace Monitor
{
    class AlarmGeneratorState : KVSet
    {
        public AlarmGeneratorState(string path)
            : base(path, null, null)
        {
        }

        public DateTime LastNotificationTime
        {
            get
            {
                if (!ContainsKey("LastNotificationTime"))
                    return DateTime.MinValue;
                return Convert.ToDateTime(this["LastNotificationTime"]);
            }

            set
            {
                this["LastNotificationTime"] = value.ToString();
            }
        }
    }
}
