// Part of the working replacement for the shared-dictionary library that the windows use:
// subscriptions and their notifications.
using System.ComponentModel;

namespace GroupLab.Networking
{
    public enum SubscriptionNotification
    {
        Add,
        Change,
        Remove,
        Attribute,
        DictionaryClear
    }

    public class SubscriptionEventArgs : System.EventArgs
    {
        internal SubscriptionEventArgs(SubscriptionNotification reason, string path, object value)
        {
            Reason = reason;
            Path = path;
            Value = value;
        }

        public SubscriptionNotification Reason { get; private set; }

        public string Path { get; private set; }

        public object Value { get; private set; }
    }

    public delegate void SubscriptionEventHandler(object sender, SubscriptionEventArgs e);

    /// <summary>
    /// Raises Notified for each change of the key equal to Pattern in Dictionary. Dictionary and
    /// Pattern take effect at EndInit.
    /// </summary>
    public class Subscription : ISupportInitialize
    {
        private SharedDictionary activeDictionary;

        private string activePattern;

        public SharedDictionary Dictionary { get; set; }

        public string Pattern { get; set; }

        public event SubscriptionEventHandler Notified;

        public void BeginInit()
        {
            // Nothing to do: the settings made from here on wait for EndInit.
        }

        public void EndInit()
        {
            activeDictionary = Dictionary;
            activePattern = Pattern;
            if (Dictionary != null)
            {
                Dictionary.Subscribe(this);
            }
        }

        internal bool Matches(SharedDictionary dictionary, string key)
        {
            return dictionary == activeDictionary && key == activePattern;
        }

        internal void Notify(SubscriptionEventArgs e)
        {
            SubscriptionEventHandler handler = Notified;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
