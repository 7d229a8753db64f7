using System;
using System.Collections.Generic;
using System.Windows;
using C1.Silverlight.XapOptimizer.UI.Properties;
using FluidKit.Controls;

namespace C1.Silverlight.XapOptimizer.UI.View.Transitions
{
    /// <summary>
    /// A way of changing from the box on screen to another.
    /// </summary>
    public class TransitionStrategy
    {
        private readonly string nameKey;
        private readonly Func<Transition> createTransition;

        public TransitionStrategy(string nameKey, Func<Transition> createTransition)
        {
            this.nameKey = nameKey;
            this.createTransition = createTransition;
        }

        /// <summary>
        /// Gets or sets the box on screen; every strategy shares it.
        /// </summary>
        public UIElement CurrentTarget
        {
            get { return TransitionManager.currentTarget; }
            set { TransitionManager.currentTarget = value; }
        }

        /// <summary>
        /// Shows the element in place of the current target.
        /// </summary>
        public void ApplyTransition(UIElement element)
        {
            TransitionManager.Presenter.Transition = createTransition();
            TransitionManager.Presenter.ApplyTransition(CurrentTarget, element);
            CurrentTarget = element;
        }

        /// <summary>
        /// Returns the strategy's name in the current language.
        /// </summary>
        public override string ToString()
        {
            return Properties.Resources.ResourceManager.GetString(nameKey);
        }
    }

    /// <summary>
    /// The transitions between the boxes of the main window.
    /// </summary>
    public static class TransitionManager
    {
        internal static UIElement currentTarget;

        /// <summary>
        /// Gets or sets the presenter that holds the boxes.
        /// </summary>
        public static TransitionPresenter Presenter { get; set; }

        /// <summary>
        /// Gets the strategies, in the order Settings.TransitionIndex counts them.
        /// </summary>
        public static IList<TransitionStrategy> AvailableStrategies { get; private set; }

        static TransitionManager()
        {
            AvailableStrategies = new List<TransitionStrategy>
            {
                new TransitionStrategy("TRANSITION_TYPE_NONE", () => null),
                new TransitionStrategy("TRANSITION_TYPE_CUBE", () => new CubeTransition())
            };
        }

        /// <summary>
        /// Gets the strategy chosen by Settings.TransitionIndex.
        /// </summary>
        public static TransitionStrategy CurrentStrategy
        {
            get
            {
                int index = Settings.Default.TransitionIndex;
                return AvailableStrategies[index >= 0 && index < AvailableStrategies.Count ? index : 0];
            }
        }
    }
}
