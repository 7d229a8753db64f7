// Stand-in for FluidKit's TransitionPresenter: a panel that holds its boxes and shows one of them.
// The transition is kept but not animated (a renderer is not rebuilt).
using System.Windows;
using System.Windows.Controls;

namespace FluidKit.Controls
{
    /// <summary>
    /// The effect of a change from one box to another.
    /// </summary>
    public class Transition
    {
    }

    /// <summary>
    /// Turns the old box away and the new one in, as the faces of a cube.
    /// </summary>
    public class CubeTransition : Transition
    {
    }

    public class TransitionPresenter : Grid
    {
        /// <summary>
        /// Gets or sets the transition used by <see cref="ApplyTransition"/>; null changes at once.
        /// </summary>
        public Transition Transition { get; set; }

        /// <summary>
        /// Hides every box but <paramref name="to"/>, which is shown.
        /// </summary>
        public void ApplyTransition(UIElement from, UIElement to)
        {
            foreach (UIElement child in Children)
                child.Visibility = child == to ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
