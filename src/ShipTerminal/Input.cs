/*
 * Declares the terminal input states, the eight keys it reads, and the commands a key can become,
 * from moving and paging to submitting to the vanilla terminal and handing off.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;

namespace TelviVia.ShipSystems.ShipTerminal;

internal enum TerminalInputState { Inactive, Menu, Typed, Handoff }
internal enum TerminalKey { Up, Down, Left, Right, Enter, Backspace, Escape, Tab }
internal enum TerminalInputCommand
{
    None,
    MoveUp,
    MoveDown,
    PageLeft,
    PageRight,
    OpenSelected,
    Back,
    Quit,
    ShowBar,
    ShowMenu,
    ShowVanillaPage,
    SubmitToVanilla,
    HandOff
}
