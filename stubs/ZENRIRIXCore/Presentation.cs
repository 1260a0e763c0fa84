// Working replacement for ZENRIRIXCore.Modules.Presentation (the maker's core library), written from its callers in src/.
namespace ZENRIRIXCore.Modules.Presentation
{
    /// <summary>Registered as capability "zenririx.terminal.session": whether a custom terminal session owns a terminal.</summary>
    public interface ITerminalSessionCoordinator
    {
        bool IsAnySessionActive { get; }
        bool IsSessionActiveFor(object terminal);
        object ActiveSessionTerminal { get; }
    }
}
