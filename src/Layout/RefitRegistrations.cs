using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// One owner's installed external registrations, in installation order.
    /// Every registration the refit owner makes records its tear-down here, so
    /// a failed install or a replaced runtime can release what it installed.
    /// </summary>
    internal sealed class RefitRegistrations
    {
        private readonly List<KeyValuePair<string, Action>> _releases = new List<KeyValuePair<string, Action>>();

        public int Count => _releases.Count;

        public void Add(string name, Action release)
        {
            // A null release is dropped, so Count holds only entries that can be released.
            if (release != null)
            {
                _releases.Add(new KeyValuePair<string, Action>(name, release));
            }
        }

        /// <summary>
        /// Releases in REVERSE installation order, contained per entry: a faulting tear-down is reported and
        /// never stops the rest. Returns the number attempted.
        /// </summary>
        public int ReleaseAll(Action<string, Exception> onError = null)
        {
            int attempted = 0;
            // Entries are popped before running, so a release that throws is never retried and a
            // re-entrant call cannot run it twice.
            while (_releases.Count > 0)
            {
                int last = _releases.Count - 1;
                KeyValuePair<string, Action> entry = _releases[last];
                _releases.RemoveAt(last);
                attempted++;
                try
                {
                    entry.Value();
                }
                catch (Exception exception)
                {
                    try
                    {
                        onError?.Invoke(entry.Key, exception);
                    }
                    catch
                    {
                        // Diagnostics are themselves contained.
                    }
                }
            }

            return attempted;
        }
    }
}
