// Stand-in for Big Ambitions' UI types (the smartphone menu and its employees app) and the scroller it
// uses: plain, only the members part 023 names. Nothing is drawn; the refresh methods do nothing.
using UnityEngine;

namespace UI
{
    public class UIs : MonoBehaviour
    {
        public static UIs Instance;
        public Smartphone.FullMenu fullMenu;
        public GameSpeedController gameSpeed;
    }
}

namespace UI.Load
{
    public static class LoadScene
    {
        public static bool isLoading;
    }
}

namespace UI.Smartphone
{
    public class FullMenu : MonoBehaviour
    {
        public static bool IsOpen { get; set; }
        public Apps.MyEmployees.MyEmployees myEmployees;
    }
}

namespace UI.Smartphone.Apps.MyEmployees
{
    public class MyEmployees : MonoBehaviour
    {
        public EmployeeScrollerController employeeScrollerController;
        public Entities.EmployeeInstance SelectedEmployeeInstance { get; set; }
        public string CurrentTab { get; set; }

        public void UpdateCurrentEmployeeBox() { }

        public void ShowEmployee() { }

        public void ReorderCurrentScroller() { }
    }

    public class EmployeeScrollerController : MonoBehaviour
    {
        public EnhancedUI.EnhancedScroller.EnhancedScroller scroller;

        public void RefreshEmployeeModel(Entities.EmployeeInstance employee) { }
    }
}

namespace EnhancedUI.EnhancedScroller
{
    public class EnhancedScroller : MonoBehaviour
    {
        public void RefreshActiveCellViews() { }
    }
}
