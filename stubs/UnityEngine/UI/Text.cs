// Stand-in for Unity's UnityEngine.UI.Text (uGUI): plain, for running the parts outside the game.
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        private string m_Text = "";

        public virtual string text { get { return m_Text; } set { m_Text = value; } }
    }
}
