// Stand-in for Unity's UnityEngine.SceneManagement.SceneHandle (a scene's handle as a type of its
// own): plain, for running the parts outside the game. It converts from and to the int handle that
// Scene.handle gives here.
namespace UnityEngine.SceneManagement
{
    public struct SceneHandle
    {
        private readonly int m_Value;

        private SceneHandle(int value) { m_Value = value; }

        public static explicit operator SceneHandle(int value) { return new SceneHandle(value); }

        public static implicit operator int(SceneHandle handle) { return handle.m_Value; }
    }
}
