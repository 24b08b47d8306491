/*
 * A ListBox for top navigation that runs the selected item's command only when the user's own
 * mouse click or key press changed the selection. The preview mouse and key handlers raise a flag
 * before the base class changes the selection. A Background-priority dispatcher callback lowers
 * the flag afterwards, so OnSelectionChanged can tell gesture-driven changes from programmatic
 * ones. Items are hosted in TopNavigationSelectorItem containers, and ExecuteCommand is called on
 * the chosen container.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Qualarix.UI.Controls
{
    public class TopNavigationSelector : ListBox
    {
        /// <summary>
        /// Defaults to true; when false, a selection change never runs an item command, whether or
        /// not a gesture caused it.
        /// </summary>
        public static readonly DependencyProperty ExecuteItemCommandOnSelectionProperty =
            DependencyProperty.Register(
                nameof(ExecuteItemCommandOnSelection),
                typeof(bool),
                typeof(TopNavigationSelector),
                new PropertyMetadata(true));

        /// <summary>
        /// True from the start of a mouse or selection-key gesture until the queued Background
        /// callback clears it; only OnSelectionChanged reads it.
        /// </summary>
        private bool _isUserSelectionGesture;

        static TopNavigationSelector()
        {
            // Makes the control look up a default style keyed by its own type instead of using the
            // ListBox style.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(TopNavigationSelector),
                new FrameworkPropertyMetadata(typeof(TopNavigationSelector)));
        }

        public bool ExecuteItemCommandOnSelection
        {
            get => (bool)GetValue(ExecuteItemCommandOnSelectionProperty);
            set => SetValue(ExecuteItemCommandOnSelectionProperty, value);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new TopNavigationSelectorAutomationPeer(this);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TopNavigationSelectorItem();
        }

        /// <summary>
        /// Items that already are TopNavigationSelectorItem instances serve as their own
        /// containers, so no wrapper is generated for them.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TopNavigationSelectorItem;
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            // The flag is set before the base call, which is where the click selects the item, so
            // it is already true when OnSelectionChanged runs.
            MarkUserSelectionGesture();
            base.OnPreviewMouseLeftButtonDown(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            if (IsSelectionKey(e.Key))
            {
                MarkUserSelectionGesture();
            }

            base.OnPreviewKeyDown(e);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            ArgumentNullException.ThrowIfNull(e);

            // Base runs first, so SelectionChanged is raised before any command executes.
            base.OnSelectionChanged(e);

            if (!ExecuteItemCommandOnSelection || !_isUserSelectionGesture)
            {
                return;
            }

            ExecuteSelectedItemCommand();
        }

        private void MarkUserSelectionGesture()
        {
            _isUserSelectionGesture = true;
            // Background priority is below input, so the clear runs after the synchronous
            // selection work of this gesture; a later programmatic change then sees false.
            _ = Dispatcher.BeginInvoke(
                new Action(ClearUserSelectionGesture),
                DispatcherPriority.Background);
        }

        private void ClearUserSelectionGesture()
        {
            _isUserSelectionGesture = false;
        }

        private void ExecuteSelectedItemCommand()
        {
            object selected = SelectedItem;
            if (selected is null)
            {
                return;
            }

            // For plain data items the generated container is looked up; if no container exists,
            // for example because virtualization has not realized it, nothing runs.
            TopNavigationSelectorItem? item = selected as TopNavigationSelectorItem
                ?? ItemContainerGenerator.ContainerFromItem(selected) as TopNavigationSelectorItem;
            if (item is null)
            {
                return;
            }

            item.ExecuteCommand();
        }

        private static bool IsSelectionKey(Key key)
        {
            // Enter plus the contiguous Key range from Space to Down, which covers the paging,
            // End, Home and arrow keys.
            return key == Key.Enter ||
                key is >= Key.Space and <= Key.Down;
        }
    }
}
