/*
 * Hides the terminal's top-right text and its parent's backing graphic, remembering their original
 * enabled states so Restore can put them back. The state is static, so only one readout is tracked
 * at a time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelviVia.ShipSystems.ShipTerminal
{
    internal static class TerminalCreditsReadout
    {
        private static TMP_Text _readout;
        private static bool _wasEnabled;
        private static Graphic _backing;
        private static bool _backingWasEnabled;

        internal static void Hide(Terminal terminal)
        {
            TMP_Text topRightText = terminal != null ? terminal.topRightText : null;
            if (topRightText == null)
            {
                // There is no readout to hide, so any earlier one is put back.
                Restore();
                return;
            }
            // For a new text object, the previous one is restored before the new state is
            // captured, so switching terminals does not leave the old readout hidden.
            if (_readout != topRightText)
            {
                Restore();
                _readout = topRightText;
                _wasEnabled = topRightText.enabled;
                Transform parent = topRightText.transform.parent;
                _backing = parent != null ? parent.GetComponent<Graphic>() : null;
                if (_backing != null)
                {
                    _backingWasEnabled = _backing.enabled;
                }
            }
            topRightText.enabled = false;
            if (_backing != null)
            {
                _backing.enabled = false;
            }
        }

        internal static void Restore()
        {
            if (_readout != null)
            {
                _readout.enabled = _wasEnabled;
            }
            if (_backing != null)
            {
                _backing.enabled = _backingWasEnabled;
            }
            // Clearing the references makes a second Restore do nothing, and the next Hide
            // captures fresh states.
            _readout = null;
            _backing = null;
        }
    }
}
