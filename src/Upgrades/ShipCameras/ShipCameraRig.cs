/*
 * Creates, registers and removes one camera prop per ShipCameraMounts entry through the scene
 * object it is given, and tracks which props exist and which registered. Apply is the only entry
 * point. It tears everything down when the level drops below one, the parent is null or the parent
 * changes, and then builds the full set once. Creation is all-or-nothing: one null prop removes
 * the rest and marks the rig unavailable, and nothing here clears that mark.
 */
namespace TelviVia.ShipSystems.Upgrades.ShipCameras;

// Keeps one camera prop per mount while the upgrade is on.
internal sealed class ShipCameraRig
{
    private readonly IShipCameraScene _scene;
    private readonly object[] _props = new object[ShipCameraMounts.All.Length];
    private readonly bool[] _registered = new bool[ShipCameraMounts.All.Length];
    private object _parent;
    // Number of props created so far; they fill the arrays from the front.
    private int _propCount;
    /// <summary>
    /// Once set, later Apply calls stop trying to create props.
    /// </summary>
    private bool _unavailable;

    internal ShipCameraRig(IShipCameraScene scene)
    {
        _scene = scene ?? throw new System.ArgumentNullException(nameof(scene));
    }

    internal static int EffectiveLevel(int level, bool hostEnabled)
    {
        if (!hostEnabled)
        {
            return 0;
        }

        // Clamps to 0 or 1: level 3 gives 1, and level -2 gives 0.
        return System.Math.Max(0, System.Math.Min(1, level));
    }

    internal (int Created, int Removed) Apply(int effectiveLevel, object parent)
    {
        var wanted = effectiveLevel >= 1 && parent != null;
        var removed = 0;
        if (!wanted || !ReferenceEquals(_parent, parent))
        {
            removed = Remove();
        }

        // Already built for this same parent, so nothing new is made.
        if (!wanted || _unavailable || _propCount > 0)
        {
            return (0, removed);
        }

        _parent = parent;
        for (var index = 0; index < _props.Length; index++)
        {
            var prop = _scene.CreateProp(parent, index);
            if (prop == null)
            {
                _unavailable = true;
                return (0, removed + Remove());
            }

            _props[index] = prop;
            _propCount++;
        }

        // Registration starts only after every prop exists. A false result is stored so that
        // Remove skips unregistering that prop.
        for (var index = 0; index < _propCount; index++)
        {
            _registered[index] = _scene.Register(
                _props[index],
                ShipCameraMounts.All[index].Label);
        }

        return (_propCount, removed);
    }

    // Unregisters, then destroys, every created prop.
    private int Remove()
    {
        var removed = _propCount;
        for (var index = 0; index < _propCount; index++)
        {
            if (_registered[index])
            {
                _scene.Unregister(_props[index]);
            }

            _registered[index] = false;
        }

        for (var index = 0; index < _propCount; index++)
        {
            _scene.Destroy(_props[index]);
            _props[index] = null;
        }

        _propCount = 0;
        _parent = null;
        return removed;
    }
}
