// Stand-in for the Unity engine: UnityEngine.SceneManagement, which the game imports but does not call.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
