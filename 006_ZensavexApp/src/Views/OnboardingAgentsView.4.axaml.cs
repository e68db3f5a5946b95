/*
 * Connects the onboarding agent list to OnboardingViewModel. When the DataContext becomes that
 * view model, the view subscribes to its scrolling request and brings the agent list into view.
 * The action button and a press on the row both find the OnboardingAgentTool from the sender's
 * DataContext and start the view model's agent action without awaiting it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.Converters;
using Zensavex.Domain.Services;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class OnboardingAgentsView : UserControl
{
    public OnboardingAgentsView()
    {
        InitializeComponent();
        // Handling DataContextChanged lets the view hook up a view model that is assigned after
        // construction.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is OnboardingViewModel vm)
            vm.RequestEnableAgentsScrolling += ScrollAgentsIntoView;
    }

    private void ScrollAgentsIntoView()
    {
        // The scroll is posted at Render priority rather than run synchronously, and AgentsList is
        // null-checked inside the deferred callback.
        Dispatcher.UIThread.Post(
            () => AgentsList?.BringIntoView(),
            Avalonia.Threading.DispatcherPriority.Render);
    }

    private void OnActionButtonClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OnboardingViewModel vm) return;
        if (sender is not Button btn) return;
        if (btn.DataContext is not OnboardingAgentTool tool) return;

        // The tool comes from the button's own DataContext, which is the row item; the task is
        // discarded, so the handler returns at once.
        _ = vm.InvokeAgentActionAsync(tool);
    }

    private void OnRowClick(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not OnboardingViewModel vm) return;
        if (sender is not Avalonia.Controls.Border border) return;
        if (border.DataContext is not OnboardingAgentTool tool) return;
        // Unlike the button path, a row press is ignored while ActionEnabled is false or when the
        // tool is Installed or Checking.
        if (!vm.ActionEnabled) return;
        if (tool.State is OnboardingComponentState.Installed or OnboardingComponentState.Checking)
            return;

        _ = vm.InvokeAgentActionAsync(tool);
    }

    /// <summary>
    /// Builds the 13px agent icon: the brand logo path when one is set, otherwise a Lucide
    /// fallback icon. Both are tinted with the brand colour.
    /// </summary>
    private static Control BuildAgentIcon(IServiceProvider serviceProvider)
    {
        var panel = new Panel { Width = 13d, Height = 13d };

        var logo = new Avalonia.Controls.Shapes.Path { Stretch = Stretch.Uniform };
        logo.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("IconGeometry"));
        logo.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("BrandColor")
        {
            Converter = (IValueConverter)new BrandBrushConverter().ProvideValue(serviceProvider)
        });
        // Both children key visibility on IconGeometry, IsNotNull here and IsNull below, so a null
        // geometry shows only the Lucide icon and a set one shows only the logo.
        logo.Bind(IsVisibleProperty, new Binding("IconGeometry")
        {
            Converter = ObjectConverters.IsNotNull
        });
        panel.Children.Add(logo);

        var fallback = new LucideIcon();
        fallback.Bind(LucideIcon.KindProperty, new Binding("IconKind"));
        fallback.Size = 13d;
        fallback.Bind(LucideIcon.ForegroundProperty, new Binding("BrandColor")
        {
            Converter = (IValueConverter)new BrandBrushConverter().ProvideValue(serviceProvider)
        });
        fallback.Bind(IsVisibleProperty, new Binding("IconGeometry")
        {
            Converter = ObjectConverters.IsNull
        });
        panel.Children.Add(fallback);

        return panel;
    }
}
