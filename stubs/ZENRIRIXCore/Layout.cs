// Working replacement for ZENRIRIXCore.Modules.Layout (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using ZENRIRIXCore.Diagnostics;

namespace ZENRIRIXCore.Modules.Layout
{
    /// <summary>What changed in the ship's layout.</summary>
    public sealed class ShipLayoutChange
    {
        public ShipLayoutChange(string reason, bool isFullRefresh)
        {
            Reason = reason ?? string.Empty;
            IsFullRefresh = isFullRefresh;
        }

        public string Reason { get; }
        public bool IsFullRefresh { get; }
    }

    /// <summary>
    /// Broadcast of ship layout changes to the modules that cache layout references. Handlers run in
    /// ascending priority (equal priorities in subscription order), each isolated.
    /// </summary>
    public static class ShipLayoutNotifications
    {
        private sealed class Subscription
        {
            internal Action<ShipLayoutChange> Handler;
            internal int Priority;
            internal long Sequence;
        }

        private static readonly List<Subscription> Subscriptions = new List<Subscription>();
        private static long s_sequence;

        public static void Subscribe(Action<ShipLayoutChange> handler, int priority = 0)
        {
            if (handler == null)
            {
                return;
            }

            Subscriptions.RemoveAll(s => s.Handler == handler);
            Subscriptions.Add(new Subscription { Handler = handler, Priority = priority, Sequence = s_sequence++ });
            Subscriptions.Sort((a, b) => a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority) : a.Sequence.CompareTo(b.Sequence));
        }

        public static void Unsubscribe(Action<ShipLayoutChange> handler)
        {
            Subscriptions.RemoveAll(s => s.Handler == handler);
        }

        public static void PublishFullRefresh(string reason)
        {
            var change = new ShipLayoutChange(reason, true);
            foreach (Subscription subscription in Subscriptions.ToArray())
            {
                try
                {
                    subscription.Handler(change);
                }
                catch (Exception exception)
                {
                    ModuleLog.ShipSystems?.LogWarning("[ShipLayout] Layout change handler threw (" + change.Reason + "): " + exception.Message);
                }
            }
        }
    }
}
