/*
 * Stand-in for Sodalite's wrist-menu API, which can't be had here. The game's wrist menu is the
 * host's part: it shows the sections that plug-ins create (raising each button's OnCreate) and
 * presses their buttons (calling the click handler).
 */
using System;
using System.Collections.Generic;

namespace Sodalite.Api
{
    public delegate void ButtonClickEvent(object sender, ButtonClickEventArgs args);

    public class ButtonClickEventArgs : EventArgs
    {
    }

    public static class WristMenuAPI
    {
        // Every section created so far, in order, for the host to show.
        public static readonly List<WristMenuSectionProxy> Sections = new List<WristMenuSectionProxy>();

        public static WristMenuSectionProxy CreateSection(string name)
        {
            var section = new WristMenuSectionProxy(name);
            Sections.Add(section);
            return section;
        }

        // Shows the menu: each button of each section is created.
        public static void Show()
        {
            foreach (var section in Sections)
            {
                foreach (var button in section.Buttons)
                {
                    button.Create(section);
                }
            }
        }
    }

    public class WristMenuSectionProxy
    {
        public WristMenuSectionProxy(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public List<WristMenuButton> Buttons { get; } = new List<WristMenuButton>();
    }

    public class WristMenuButton
    {
        private readonly ButtonClickEvent _click;

        public WristMenuButton(string text, ButtonClickEvent click)
        {
            Text = text;
            _click = click;
        }

        public string Text { get; set; }

        // Raised with the section as sender and the created button as instance.
        public event Action<object, object> OnCreate;

        internal void Create(WristMenuSectionProxy section)
        {
            OnCreate?.Invoke(section, this);
        }

        // The player presses the button.
        public void Press()
        {
            _click(this, new ButtonClickEventArgs());
        }
    }
}
