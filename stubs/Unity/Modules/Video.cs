// Stand-in for Unity (UnityEngine.Video): only the types the terminal fields are declared with.
namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
    }

    public class VideoClip : Object
    {
    }
}
