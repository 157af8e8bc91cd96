// Stand-in for the Lean Touch plug-in's gesture components (not its code): only `enabled` is used.
using UnityEngine;

namespace Lean.Touch
{
    public class LeanRotate : MonoBehaviour { }

    public class LeanScale : MonoBehaviour { }

    public class LeanTranslate : MonoBehaviour { }
}
