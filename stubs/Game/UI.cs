// Stand-in for the game's UI (StressLevelZero.UI): the radial menu's page view.
using UnityEngine;

namespace StressLevelZero.UI
{
    public class PageView : MonoBehaviour
    {
    }
}
