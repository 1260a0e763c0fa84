// Stand-in for namespaces the plug-in imports but whose types it does not use: DunGen (dungeon generator),
// DigitalRuby.ThunderAndLightning, LethalCompanyInputUtils.Api (input-binding mod). One placeholder each so
// the `using` lines resolve.
namespace DunGen
{
    public class Dungeon : UnityEngine.MonoBehaviour
    {
    }
}

namespace DigitalRuby.ThunderAndLightning
{
    public class LightningBoltScript : UnityEngine.MonoBehaviour
    {
    }
}

namespace LethalCompanyInputUtils.Api
{
    // Base of a mod's own input action set (the plug-in's turret console actions derive from it).
    public abstract class LcInputActions
    {
    }
}
