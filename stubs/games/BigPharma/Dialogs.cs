// Stand-in for Big Pharma's dialogs that part 030 looks for while deciding whether actions are allowed
// (SaveDialog, LoadDialog, YesNoDialog, ModsDialog): plain, no members.
using UnityEngine;

public class SaveDialog : MonoBehaviour { }

public class LoadDialog : MonoBehaviour { }

public class YesNoDialog : MonoBehaviour { }

public class ModsDialog : MonoBehaviour { }
