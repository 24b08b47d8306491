using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Qualarix.UI.Controls
{
    /// <summary>
    /// The container of one TopNavigationSelector item. It carries the command that the selector
    /// runs when the user picks the item.
    /// </summary>
    public class TopNavigationSelectorItem : ListBoxItem, ICommandSource
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(
                nameof(Command),
                typeof(ICommand),
                typeof(TopNavigationSelectorItem),
                new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(
                nameof(CommandParameter),
                typeof(object),
                typeof(TopNavigationSelectorItem),
                new PropertyMetadata(null));

        public static readonly DependencyProperty CommandTargetProperty =
            DependencyProperty.Register(
                nameof(CommandTarget),
                typeof(IInputElement),
                typeof(TopNavigationSelectorItem),
                new PropertyMetadata(null));

        public ICommand? Command
        {
            get => (ICommand?)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public IInputElement? CommandTarget
        {
            get => (IInputElement?)GetValue(CommandTargetProperty);
            set => SetValue(CommandTargetProperty, value);
        }

        /// <summary>
        /// A routed command is routed from the target, or from the item itself, as a button does;
        /// a command that cannot execute is skipped.
        /// </summary>
        internal void ExecuteCommand()
        {
            ICommand? command = Command;
            if (command is null)
            {
                return;
            }

            object? parameter = CommandParameter;
            if (command is RoutedCommand routed)
            {
                IInputElement target = CommandTarget ?? this;
                if (routed.CanExecute(parameter, target))
                {
                    routed.Execute(parameter, target);
                }

                return;
            }

            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
