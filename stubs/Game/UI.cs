// Stand-in for the game's UI (StressLevelZero.UI, StressLevelZero.UI.Radial): the radial menu. The page
// shown prints its items' labels; Press is the VR controller pressing an item of the page shown.
using System;
using System.Runtime.CompilerServices;
using StressLevelZero.UI.Radial;
using UnityEngine;

namespace StressLevelZero.UI
{
    public class PageView : MonoBehaviour
    {
        public Page m_HomePage;
        public Page m_CurrentPage;
        public bool m_IsActivated;

        /// <summary>
        /// Draws the page in place and prints its labels.
        /// </summary>
        public void Render(Page page)
        {
            m_CurrentPage = page;
            var labels = new string[page.items.Count];
            for (int i = 0; i < labels.Length; i++)
                labels[i] = page.items[i].name;
            Console.WriteLine("[Menu] " + string.Join(" | ", labels));
        }

        public void ChangePage(Page page)
        {
            Render(page);
        }

        /// <summary>
        /// Presses the item of that label on the page shown; false if the page has none.
        /// </summary>
        public bool Press(string label)
        {
            if (!m_IsActivated || m_CurrentPage == null)
                return false;
            for (int i = 0; i < m_CurrentPage.items.Count; i++)
            {
                PageItem item = m_CurrentPage.items[i];
                if (item.name != label)
                    continue;
                item.action?.Invoke();
                return true;
            }
            return false;
        }
    }
}

namespace StressLevelZero.UI.Radial
{
    public class Page
    {
        public Il2CppSystem.Collections.Generic.List<PageItem> items;
    }

    public class PageItem
    {
        public enum Directions { NORTH, NORTHEAST, EAST, SOUTHEAST, SOUTH, SOUTHWEST, WEST, NORTHWEST }

        public string name;
        public Directions direction;
        public Il2CppSystem.Action action;

        public PageItem(string name, Directions direction, Il2CppSystem.Action action)
        {
            this.name = name;
            this.direction = direction;
            this.action = action;
        }
    }

    /// <summary>
    /// One slot of the wheel, holding the item drawn there.
    /// </summary>
    public class PageItemView : MonoBehaviour
    {
        public PageItem m_Data;
    }

    /// <summary>
    /// The menu the controller's menu button opens on the home page.
    /// </summary>
    public class PopUpMenuView : MonoBehaviour
    {
        public static PopUpMenuView instance;
        public PageView pageView;

        private void Awake()
        {
            instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate()
        {
            pageView.m_IsActivated = true;
            pageView.Render(pageView.m_HomePage);
        }

        public void Deactivate()
        {
            pageView.m_IsActivated = false;
            Console.WriteLine("[Menu] closed");
        }

        /// <summary>
        /// The controller: opens the menu if it is closed, then presses the item of that label.
        /// </summary>
        public bool Press(string label)
        {
            if (!pageView.m_IsActivated)
                Activate();
            return pageView.Press(label);
        }
    }
}
