// Stand-in for Unity (UnityEngine.Audio): mixer groups are only assigned and compared, never mixed.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
