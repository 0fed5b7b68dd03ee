/*
 * Builds three element trees for MainWindow. Each comes from a static factory that takes a service
 * provider and returns the root as a plain object. The first is a trimmed 11-point TextBlock bound
 * to one property. The second is a three-column Grid row with a bound label, a muted bound text
 * and a small drill-down Button. That button's command comes from the window's view model, and its
 * parameter is the row item itself. The third is a shadowed Border holding an Image of the item
 * that forwards pointer presses and moves to the window. Each factory creates a context, wraps
 * every element in BeginInit/EndInit and keeps the context's parent stack balanced so markup
 * extensions resolve against the element being built.
 */
namespace Dravonix.Reports.Designer.Views {
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using global::Avalonia.Media;
    using global::Avalonia.Themes.Fluent;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Styling;

    /// <summary>
    /// Interaction logic for MainWindow.axaml
    /// </summary>
    public partial class MainWindow : Window {
        private partial class XamlClosure_8 {
            
            /// <summary>
            /// Returns one TextBlock at FontSize 11 whose Text follows a single property of its
            /// data context; text too long for the available width is cut with an ellipsis.
            /// </summary>
            public static object Build_15(global::System.IServiceProvider _) {
                // The context carries the service provider and a parent stack; the markup
                // extensions called below read both to find their target element and the
                // MainWindow root.
                CompiledAvaloniaXaml.XamlIlContext.Context<global::Dravonix.Reports.Designer.Views.MainWindow> context = CreateContext(_);
                context.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
object temp_1 = context.IntermediateRoot;
global::System.ComponentModel.ISupportInitialize temp_2 = (global::System.ComponentModel.ISupportInitialize)temp_1;
// Initialization is batched: every binding and property is applied before the EndInit at the end,
// so the control takes them in as one update.
temp_2.BeginInit();
global::Avalonia.Controls.TextBlock innerContextedNode_4 = (global::Avalonia.Controls.TextBlock)temp_1;
// Pushed so the binding below resolves against this TextBlock; the matching PopParent has to run
// before EndInit and the return.
context.PushParent(innerContextedNode_4);
global::Avalonia.Controls.TextBlock temp_3 = innerContextedNode_4 as global::Avalonia.Controls.TextBlock;
global::Avalonia.StyledProperty<string> temp_4 = global::Avalonia.Controls.TextBlock.TextProperty;
// The path has one property step read through change notification, so the text updates whenever
// the data context raises PropertyChanged for it.
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
    .Property(CompiledAvaloniaXaml.XamlIlHelpers.eqv(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
    .Build());
// The extension needs the target property while providing its value; the property is reset to null
// right afterward so a later extension never sees a stale target.
context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_6 = temp_5.ProvideValue(context);
context.ProvideTargetProperty = null;
// Attaches the provided binding to TextProperty, so the text is fed from the data context instead
// of being set once.
global::Avalonia.AvaloniaObjectExtensions.Bind(temp_3, temp_4, temp_6);
temp_3.FontSize = 11;
temp_3.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
context.PopParent();
temp_2.EndInit();
return temp_1;

            }
            
            /// <summary>
            /// Returns a row Grid: column 0 holds a bound label, column 1 a smaller muted bound
            /// text, and column 2 a compact button that runs the window's command for the row's
            /// item.
            /// </summary>
            public static object Build_16(global::System.IServiceProvider _) {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::Dravonix.Reports.Designer.Views.MainWindow> context = CreateContext(_);
                context.IntermediateRoot = new global::Avalonia.Controls.Grid();
object temp_17 = context.IntermediateRoot;
global::System.ComponentModel.ISupportInitialize temp_18 = (global::System.ComponentModel.ISupportInitialize)temp_17;
temp_18.BeginInit();
global::Avalonia.Controls.Grid innerContextedNode_24 = (global::Avalonia.Controls.Grid)temp_17;
context.PushParent(innerContextedNode_24);
object temp_19 = temp_17;
global::Avalonia.Controls.Grid temp_20 = innerContextedNode_24 as global::Avalonia.Controls.Grid;
global::Avalonia.Controls.Grid temp_21 = innerContextedNode_24 as global::Avalonia.Controls.Grid;
// One star column followed by two Auto columns: the label gets whatever width is left after the
// other two take their natural widths. For example, in a 200-px row with a 30-px text (margins
// included) and a 24-px button, the label gets 146 px and is trimmed beyond that.
global::Avalonia.Controls.ColumnDefinitions temp_22 = new global::Avalonia.Controls.ColumnDefinitions();
temp_22.Capacity = 3;
temp_22.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)));
temp_22.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
temp_22.Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)));
temp_21.ColumnDefinitions = temp_22;
global::Avalonia.Controls.Controls temp_23 = ((global::Avalonia.Controls.Panel)temp_20).Children;
global::Avalonia.Controls.TextBlock temp_25 = new global::Avalonia.Controls.TextBlock();
global::Avalonia.Controls.TextBlock temp_26 = temp_25;
temp_25.BeginInit();
// The child is added to Children before any of its properties are set, while it is still inside
// BeginInit, so it already has its parent when its bindings are provided.
temp_23.Add(temp_25);
global::Avalonia.Controls.TextBlock temp_27 = temp_26;
global::Avalonia.Controls.TextBlock innerContextedNode_29 = temp_27;
// No Grid.SetColumn call is made for this node, so the label stays in the default column 0.
context.PushParent(innerContextedNode_29);
global::Avalonia.Controls.TextBlock temp_28 = innerContextedNode_29 as global::Avalonia.Controls.TextBlock;
global::Avalonia.Controls.TextBlock temp_30 = innerContextedNode_29 as global::Avalonia.Controls.TextBlock;
global::Avalonia.StyledProperty<string> temp_31 = global::Avalonia.Controls.TextBlock.TextProperty;
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_32 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
    .Property(CompiledAvaloniaXaml.XamlIlHelpers.erg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
    .Build());
context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_33 = temp_32.ProvideValue(context);
context.ProvideTargetProperty = null;
global::Avalonia.AvaloniaObjectExtensions.Bind(temp_28, temp_31, temp_33);
((global::Avalonia.Layout.Layoutable)temp_28).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
temp_28.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
context.PopParent();
temp_26.EndInit();
// Children is fetched again for each new child, and each child follows the same order: create,
// BeginInit, add, push, configure, pop, EndInit.
global::Avalonia.Controls.Controls temp_34 = ((global::Avalonia.Controls.Panel)temp_20).Children;
global::Avalonia.Controls.TextBlock temp_36 = new global::Avalonia.Controls.TextBlock();
global::Avalonia.Controls.TextBlock temp_37 = temp_36;
temp_36.BeginInit();
temp_34.Add(temp_36);
global::Avalonia.Controls.TextBlock temp_38 = temp_37;
// The node variable is reused for the second TextBlock and pushed again, so the extensions below
// target it and not the first label.
innerContextedNode_29 = temp_38;
context.PushParent(innerContextedNode_29);
global::Avalonia.Controls.Grid.SetColumn(innerContextedNode_29, 1);
global::Avalonia.Controls.TextBlock temp_39 = innerContextedNode_29 as global::Avalonia.Controls.TextBlock;
global::Avalonia.Controls.TextBlock temp_40 = innerContextedNode_29 as global::Avalonia.Controls.TextBlock;
global::Avalonia.StyledProperty<string> temp_41 = global::Avalonia.Controls.TextBlock.TextProperty;
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_42 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
    .Property(CompiledAvaloniaXaml.XamlIlHelpers.eri(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
    .Build());
context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_43 = temp_42.ProvideValue(context);
context.ProvideTargetProperty = null;
global::Avalonia.AvaloniaObjectExtensions.Bind(temp_39, temp_41, temp_43);
temp_39.FontSize = 10;
global::Avalonia.Controls.TextBlock temp_44 = temp_39 as global::Avalonia.Controls.TextBlock;
global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush> temp_45 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
// Foreground follows the Dravonix.TextMuted resource dynamically, so the brush changes whenever
// that resource changes, for example on a theme switch.
global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension temp_46 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Dravonix.TextMuted");
context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
global::Avalonia.Data.IBinding temp_47 = temp_46.ProvideValue(context);
context.ProvideTargetProperty = null;
global::Avalonia.AvaloniaObjectExtensions.Bind(temp_44, temp_45, temp_47);
((global::Avalonia.Layout.Layoutable)temp_39).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
((global::Avalonia.Layout.Layoutable)temp_39).Margin = new global::Avalonia.Thickness(6, 0, 6, 0);
context.PopParent();
temp_37.EndInit();
global::Avalonia.Controls.Controls temp_48 = ((global::Avalonia.Controls.Panel)temp_20).Children;
global::Avalonia.Controls.Button temp_50 = new global::Avalonia.Controls.Button();
global::Avalonia.Controls.Button temp_51 = temp_50;
temp_50.BeginInit();
temp_48.Add(temp_50);
global::Avalonia.Controls.Button temp_52 = temp_51;
global::Avalonia.Controls.Button innerContextedNode_55 = temp_52;
context.PushParent(innerContextedNode_55);
// Placed in column 2, the last Auto column. The button also gets the lay style class and 4 px of
// horizontal padding to stay narrow.
global::Avalonia.Controls.Grid.SetColumn(innerContextedNode_55, 2);
global::Avalonia.Controls.Button temp_53 = innerContextedNode_55 as global::Avalonia.Controls.Button;
((global::Avalonia.StyledElement)temp_53).Classes.Add("lay");
((global::Avalonia.Controls.Primitives.TemplatedControl)temp_53).Padding = new global::Avalonia.Thickness(4, 0, 4, 0);
global::Avalonia.Controls.Button temp_54 = temp_53;
global::Dravonix.Reports.Designer.Localization.TranslateExtension temp_56 = new global::Dravonix.Reports.Designer.Localization.TranslateExtension("Profundizar: ver solo este grupo con su detalle");
context.ProvideTargetProperty = global::Avalonia.Controls.ToolTip.TipProperty;
object temp_57 = temp_56.ProvideValue(context);
context.ProvideTargetProperty = null;
CompiledAvaloniaXaml.XamlDynamicSetters.fdg(temp_54, temp_57);
global::Avalonia.Controls.Button temp_58 = temp_53 as global::Avalonia.Controls.Button;
global::Avalonia.StyledProperty<global::System.Windows.Input.ICommand> temp_59 = global::Avalonia.Controls.Button.CommandProperty;
// The path climbs to the nearest Window ancestor, reads its DataContext, casts that to
// MainWindowViewModel and takes one property from it. The button therefore gets its command from
// the window's view model, not from the row's own data context.
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_60 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder()
    .Ancestor(typeof(global::Avalonia.Controls.Window), 0)
    .Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
    .TypeCast<global::Dravonix.Reports.Designer.ViewModels.MainWindowViewModel>()
    .Property(CompiledAvaloniaXaml.XamlIlHelpers.erk(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
    .Build());
context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_61 = temp_60.ProvideValue(context);
context.ProvideTargetProperty = null;
global::Avalonia.AvaloniaObjectExtensions.Bind(temp_58, temp_59, temp_61);
global::Avalonia.Controls.Button temp_62 = temp_53 as global::Avalonia.Controls.Button;
// A binding with no path yields the data context itself, so the command receives the row item as
// its parameter.
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_63 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandParameterProperty;
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_64 = temp_63.ProvideValue(context);
context.ProvideTargetProperty = null;
CompiledAvaloniaXaml.XamlDynamicSetters.fdm(temp_62, temp_64);
global::Avalonia.Controls.Button temp_65 = temp_53 as global::Avalonia.Controls.Button;
// The button's content is a TextBlock holding one glyph. It has its own init block, which closes
// before the button's EndInit.
global::Avalonia.Controls.TextBlock temp_67 = new global::Avalonia.Controls.TextBlock();
global::Avalonia.Controls.TextBlock temp_68 = temp_67;
temp_67.BeginInit();
temp_65.Content = temp_67;
global::Avalonia.Controls.TextBlock temp_66 = temp_68;
temp_66.Text = "⤵";
temp_68.EndInit();
// Pops the button; the next PopParent removes the Grid pushed at the start, leaving the stack as
// it was when the context was created.
context.PopParent();
temp_51.EndInit();
context.PopParent();
temp_18.EndInit();
return temp_17;

            }
            
            /// <summary>
            /// Returns a centered Border with an 18-px bottom margin and a soft drop shadow,
            /// holding an Image bound to the data context itself.
            /// </summary>
            public static object Build_17(global::System.IServiceProvider _) {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::Dravonix.Reports.Designer.Views.MainWindow> context = CreateContext(_);
                context.IntermediateRoot = new global::Avalonia.Controls.Border();
object temp_1 = context.IntermediateRoot;
global::System.ComponentModel.ISupportInitialize temp_2 = (global::System.ComponentModel.ISupportInitialize)temp_1;
temp_2.BeginInit();
global::Avalonia.Controls.Border innerContextedNode_8 = (global::Avalonia.Controls.Border)temp_1;
context.PushParent(innerContextedNode_8);
global::Avalonia.Controls.Border temp_3 = innerContextedNode_8 as global::Avalonia.Controls.Border;
((global::Avalonia.Layout.Layoutable)temp_3).Margin = new global::Avalonia.Thickness(0, 0, 0, 18);
// Parsed as one shadow: x offset 0, y offset 2, blur 10, spread 0, in semi-transparent black.
temp_3.BoxShadow = global::Avalonia.Media.BoxShadows.Parse("0 2 10 0 #40000000");
((global::Avalonia.Layout.Layoutable)temp_3).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
object temp_34 = temp_1;
global::Avalonia.Controls.Border temp_35 = innerContextedNode_8 as global::Avalonia.Controls.Border;
global::Avalonia.Controls.Border temp_36 = innerContextedNode_8 as global::Avalonia.Controls.Border;
global::Avalonia.Controls.Image temp_38 = new global::Avalonia.Controls.Image();
global::Avalonia.Controls.Image temp_39 = temp_38;
temp_38.BeginInit();
temp_36.Child = temp_38;
global::Avalonia.Controls.Image temp_37 = temp_39;
global::Avalonia.Controls.Image innerContextedNode_42 = temp_37;
context.PushParent(innerContextedNode_42);
global::Avalonia.Controls.Image temp_40 = innerContextedNode_42 as global::Avalonia.Controls.Image;
global::Avalonia.Controls.Image temp_41 = innerContextedNode_42 as global::Avalonia.Controls.Image;
global::Avalonia.StyledProperty<global::Avalonia.Media.IImage> temp_43 = global::Avalonia.Controls.Image.SourceProperty;
// Empty path: the data context object itself becomes the image Source.
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_44 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
context.ProvideTargetProperty = global::Avalonia.Controls.Image.SourceProperty;
global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension temp_45 = temp_44.ProvideValue(context);
context.ProvideTargetProperty = null;
global::Avalonia.AvaloniaObjectExtensions.Bind(temp_40, temp_43, temp_45);
// Stretch.None draws the image at its own size without scaling, so the centered Border wraps the
// image rather than filling the space.
temp_40.Stretch = global::Avalonia.Media.Stretch.None;
((global::Avalonia.Interactivity.Interactive)temp_40).AddHandler<global::Avalonia.Input.PointerPressedEventArgs>(global::Avalonia.Input.InputElement.PointerPressedEvent, context.RootObject.OnPreviewPagePressed, global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble, false);
((global::Avalonia.Interactivity.Interactive)temp_40).AddHandler<global::Avalonia.Input.PointerEventArgs>(global::Avalonia.Input.InputElement.PointerMovedEvent, context.RootObject.OnPreviewPageMoved, global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble, false);
// Before popping, the image subscribed the root MainWindow's OnPreviewPagePressed and
// OnPreviewPageMoved to pointer presses and moves, both direct and bubbled, skipping events
// already marked handled.
context.PopParent();
temp_37.EndInit();
context.PopParent();
temp_2.EndInit();
return temp_1;

            }
        }
    }
}
