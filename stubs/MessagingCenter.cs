// Stand-in for MAUI's MessagingCenter, which Microsoft.Maui.Controls 10 no longer makes public:
// a small publish/subscribe that delivers each message to the subscribers of that sender type and name.
namespace Microsoft.Maui.Controls
{
    public static class MessagingCenter
    {
        record Subscription(WeakReference Subscriber, string Message, Type Sender, Type Args, Action<object, object> Callback);

        static readonly List<Subscription> subscriptions = new();

        /// <summary>
        /// Unlike MAUI's MessagingCenter, which throws ArgumentNullException for a null subscriber
        /// or callback, this stub checks neither. A null callback fails only when a message is
        /// delivered, and a null subscriber's entry is dropped at the next Send.
        /// </summary>
        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class =>
            Add(subscriber, message, typeof(TSender), null, (s, a) => { if (source == null || s == source) callback((TSender)s); });

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class =>
            Add(subscriber, message, typeof(TSender), typeof(TArgs), (s, a) => { if (source == null || s == source) callback((TSender)s, (TArgs)a); });

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class =>
            Remove(subscriber, message, typeof(TSender), null);

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class =>
            Remove(subscriber, message, typeof(TSender), typeof(TArgs));

        public static void Send<TSender>(TSender sender, string message) where TSender : class =>
            Deliver(sender, message, typeof(TSender), null, null);

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class =>
            Deliver(sender, message, typeof(TSender), typeof(TArgs), args);

        static void Add(object subscriber, string message, Type sender, Type args, Action<object, object> callback)
        {
            lock (subscriptions)
                subscriptions.Add(new Subscription(new WeakReference(subscriber), message, sender, args, callback));
        }

        static void Remove(object subscriber, string message, Type sender, Type args)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive ||
                    (s.Subscriber.Target == subscriber && s.Message == message && s.Sender == sender && s.Args == args));
        }

        static void Deliver(object sender, string message, Type senderType, Type argsType, object args)
        {
            List<Subscription> targets;
            lock (subscriptions)
            {
                subscriptions.RemoveAll(s => !s.Subscriber.IsAlive);
                targets = subscriptions.Where(s => s.Message == message && s.Args == argsType && s.Sender.IsAssignableFrom(senderType)).ToList();
            }
            foreach (var s in targets)
                s.Callback(sender, args);
        }
    }
}
