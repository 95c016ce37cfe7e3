using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MELVINIX.Core.Views
{
    /// <summary>
    /// This objects provides the logic to allow for dynamically inserting properties
    /// from a <see cref="FrameworkElement"/>.
    /// </summary>
    /// <remarks>The resource key of the <see cref="UserControl"/>
    /// must match <see cref="Id"/>.
    /// The UserControl.Content should be an <see cref="ItemsControl"/>.</remarks>
    /// <example>
    /// <code mime-type="xml">
    ///     <local:DynamicPresenterControl x:Name="DynamicPresenterControl">
    ///         <UserControl x:Name="DynamicPresenterControl">
    ///          <ItemsControl>
    ///             <Button x:Name="ConnectButton"
    ///                     Height="50"
    ///                     Width="100"
    ///                     FontSize="15"
    ///                     Content="{x:Static resources:Strings.ConnectLabel}"
    ///                     Command="{Binding Path=ConnectCommand, Mode=OneTime}"
    ///                     Background="DarkBlue" />
    ///             </ItemsControl>
    ///          </UserControl>
    ///      </local:DynamicPresenterControl>
    /// </code>
    /// </example>
    public class DynamicPresenterControl : UserControl
    {

        /// <summary>
        /// Gets the <see cref="Id"/> to used the find the associated information in the <see cref="Application.Resources"/>
        /// </summary>
        public string Id => this.GetType().Name;
        
        /// <inheritdoc />
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (Application.Current.Resources[Id] is UserControl userControl && userControl.Content is ItemsControl itemsControl)
            {
                foreach (FrameworkElement control in itemsControl.Items)
                {

                    if (this.FindName(control.Name) is FrameworkElement sourceControl)
                    {
                        SetProperties(control,sourceControl);
                    }
                }

            }
        }

        private void SetProperties(DependencyObject sourceObj, DependencyObject targetObj)
        {
            if (sourceObj != null && targetObj != null)
            {
                LocalValueEnumerator properties = sourceObj.GetLocalValueEnumerator();
                
                while (properties.MoveNext())
                {
                    if (properties.Current.Property.ReadOnly || properties.Current.Property == FrameworkElement.NameProperty)continue;
                    var sourceValue = properties.Current.Value;
                    if (sourceValue is BindingExpressionBase bindingExpression)
                    {
                        BindingOperations.SetBinding(targetObj, properties.Current.Property, bindingExpression.ParentBindingBase);
                        continue;
                    }
                    var targetValue = targetObj.GetValue(properties.Current.Property);
                    if (sourceValue != properties.Current.Property.DefaultMetadata.DefaultValue
                        && sourceValue != targetValue)
                    {
                        targetObj.SetCurrentValue(properties.Current.Property, sourceValue);
                    }
                }
            }
        }
    }
}
