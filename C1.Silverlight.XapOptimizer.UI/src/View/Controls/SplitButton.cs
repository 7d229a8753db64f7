using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace C1.Silverlight.XapOptimizer.UI.View.Controls
{
    /// <summary>
    /// A button with an arrow that drops down the menu items given as its content.
    /// </summary>
    [ContentProperty("Items")]
    public class SplitButton : Button
    {
        public SplitButton()
        {
            ContextMenu = new ContextMenu { PlacementTarget = this, Placement = PlacementMode.Bottom };
            var arrow = new Button { Content = "\u25BE", Margin = new Thickness(4, 0, 0, 0) };
            arrow.Click += (s, e) =>
            {
                // The arrow only opens the menu; the button's own Click stays for its main action.
                e.Handled = true;
                ContextMenu.IsOpen = true;
            };
            var text = new TextBlock();
            text.SetBinding(TextBlock.TextProperty, new Properties.LangBinding { Property = "TABS_ACTION_SAVE" });
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(text);
            panel.Children.Add(arrow);
            Content = panel;
        }

        /// <summary>
        /// Gets the items of the drop-down menu.
        /// </summary>
        public ItemCollection Items
        {
            get { return ContextMenu.Items; }
        }
    }
}
