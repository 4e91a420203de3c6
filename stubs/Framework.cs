// Stand-ins for the equipment control framework Aitex.Core: system settings (SC), the data center (DATA)
// and the event center (EV), kept in memory.
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace Aitex.Core.RT.SCCore
{
    public static class SC
    {
        private static readonly ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>();

        public static bool ContainsItem(string name) => _items.ContainsKey(name);

        public static string GetStringValue(string name) => Convert.ToString(_items[name], CultureInfo.InvariantCulture);

        public static T GetValue<T>(string name) => (T)Convert.ChangeType(_items[name], typeof(T), CultureInfo.InvariantCulture);

        public static void SetItemValue(string name, object value) => _items[name] = value;
    }
}

namespace Aitex.Core.RT.DataCenter
{
    public static class DATA
    {
        private static readonly ConcurrentDictionary<string, Func<object>> _getters = new ConcurrentDictionary<string, Func<object>>();

        public static void Subscribe(string name, Func<object> getter) => _getters[name] = getter;

        public static object Poll(string name) => _getters.TryGetValue(name, out Func<object> getter) ? getter() : null;
    }
}

namespace Aitex.Core.RT.Event
{
    public class EventItem
    {
        public EventItem(int id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public int Id { get; }

        public string Name { get; }

        public string Description { get; }
    }

    public static class EV
    {
        private static readonly ConcurrentDictionary<string, EventItem> _events = new ConcurrentDictionary<string, EventItem>();

        public static void Subscribe(EventItem item) => _events[item.Name] = item;

        public static void Notify(string name)
        {
            if (_events.TryGetValue(name, out EventItem item))
            {
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} EV {item.Name}: {item.Description}");
            }
        }
    }
}
