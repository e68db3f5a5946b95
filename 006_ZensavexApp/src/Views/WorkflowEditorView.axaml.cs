/*
 * Builds the workflow editor's visual tree in code rather than markup. It adds the styles, a
 * header with view, run and save controls, a banner for disk conflicts, and a body that toggles
 * between canvas and text views. Nearly every control binds to view-model paths.
 */
#pragma warning disable 1591

namespace Zensavex.App.Views

{
    using System;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Styling;
    using Zensavex.App.Controls;
    using Zensavex.App.ViewModels;
    using Lucide.Avalonia;


    /// <summary>
    /// A user interface for the WorkflowEditorView type.
    /// </summary>
    public partial class WorkflowEditorView : UserControl
    {
        /// <summary>
        /// Named registers each control in nameScope. The scope is attached and completed only
        /// after Content is set, so any new named control must be created before those final two
        /// lines.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            T Named<T>(T control, string name) where T : Control
            {
                control.Name = name;
                nameScope.Register(name, control);
                return control;
            }

            void BindResource(Control target, AvaloniaProperty property, string key) =>
                target.Bind(property, target.GetResourceObservable(key));

            IBrush transparentWhite = new ImmutableSolidColorBrush(0x00FFFFFFu);
            CornerRadius radiusChip = Application.Current?.FindResource("RadiusChip") is CornerRadius radius ? radius : default;
            IValueConverter tone = CreateToneConverter();
            IValueConverter trigger = CreateTriggerConverter();

            Focusable = true;
            Resources.Add("Tone", tone);
            Resources.Add("Trigger", trigger);

            Styles.Add(new Style(x => x.OfType<TextBox>().Class("workflow-name"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, transparentWhite),
                    new Setter(TemplatedControl.BorderBrushProperty, transparentWhite),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(5, 2, 5, 2)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextHeadingBrush")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("workflow-name").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, transparentWhite),
                    new Setter(Border.BorderBrushProperty, transparentWhite),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("workflow-name").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, transparentWhite),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("InputBorderBrush")),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("workflow-name").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("InputWellBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("workflow-name").Class(":readonly").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, transparentWhite),
                },
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("workflow-chip"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 20d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(Decorator.PaddingProperty, new Thickness(7, 0, 7, 0)),
                    new Setter(Border.CornerRadiusProperty, radiusChip),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BadgeSurfaceBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BadgeBorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-chip"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 20d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 0, 7, 0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, radiusChip),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BadgeSurfaceBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BadgeBorderBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-chip").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("BadgeSurfaceBrush")),
                    new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("OutlineHoverBorderBrush")),
                },
            });
            Styles.Add(new Style(x => Selectors.Or(
                x.OfType<Border>().Class("workflow-chip").Descendant().OfType<TextBlock>(),
                x.OfType<Button>().Class("workflow-chip").Descendant().OfType<TextBlock>()))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("workflow-status"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextDimBrush")),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("workflow-status").Class("workflow-dirty"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningTextBrush")),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("workflow-sm"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(9, 0, 9, 0)),
                    new Setter(TemplatedControl.FontSizeProperty, 11.5),
                    new Setter(TemplatedControl.CornerRadiusProperty, radiusChip),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });
            Styles.Add(new Style(x => x.OfType<RadioButton>().Class("segment").Class("workflow-seg"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
                },
            });

            RadioButton Segment(string name, string content, string checkedPath)
            {
                var segment = Named(new RadioButton { Content = content }, name);
                segment.Classes.Add("segment");
                segment.Classes.Add("workflow-seg");
                segment.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.TwoWay });
                return segment;
            }

            // Header: view mode, background runs, trigger start mode and save.
            var canvasSegment = Segment("WorkflowCanvasSegment", "Canvas", "IsCanvasShown");
            canvasSegment.Bind(InputElement.IsEnabledProperty, new Binding("CanShowCanvas"));
            canvasSegment.Bind(ToolTip.TipProperty, new Binding("CanvasBlockedReason"));
            ToolTip.SetShowOnDisabled(canvasSegment, true);
            canvasSegment.Bind(ToolTip.ServiceEnabledProperty, new Binding("HasCanvasBlockedReason"));
            AutomationProperties.SetAutomationId(canvasSegment, "WorkflowCanvasSegment");

            var yamlSegment = Segment("WorkflowYamlSegment", "YAML", "IsYamlShown");
            ToolTip.SetTip(yamlSegment, "Edit the workflow as text");
            AutomationProperties.SetAutomationId(yamlSegment, "WorkflowYamlSegment");

            var viewModeGroup = new Border
            {
                Padding = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Children = { canvasSegment, yamlSegment },
                },
            };
            viewModeGroup.Classes.Add("segment-group");

            var backgroundSwitch = Named(new CheckBox(), "WorkflowEditorBackgroundSwitch");
            backgroundSwitch.Classes.Add("switch");
            backgroundSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("Background"));
            backgroundSwitch.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeRunSettings"));
            AutomationProperties.SetName(backgroundSwitch, "Background");
            AutomationProperties.SetAutomationId(backgroundSwitch, "WorkflowEditorBackgroundSwitch");

            var backgroundLabel = new TextBlock
            {
                Text = "Background",
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            BindResource(backgroundLabel, TextBlock.ForegroundProperty, "TextMutedBrush");

            var backgroundGroup = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { backgroundSwitch, backgroundLabel },
            };
            ToolTip.SetTip(backgroundGroup, "Runs keep going without an open window; agent sessions stay attachable");

            var autoStartSegment = Segment("WorkflowAutoStartSegment", "Auto-start", "IsAutoStart");
            autoStartSegment.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeRunSettings"));
            ToolTip.SetTip(autoStartSegment, "Triggered runs start by themselves");
            AutomationProperties.SetAutomationId(autoStartSegment, "WorkflowAutoStartSegment");

            var askFirstSegment = Segment("WorkflowAskFirstSegment", "Ask first", "IsAskFirst");
            askFirstSegment.Bind(InputElement.IsEnabledProperty, new Binding("CanChangeRunSettings"));
            ToolTip.SetTip(askFirstSegment, "Triggered runs wait for you to confirm");
            AutomationProperties.SetAutomationId(askFirstSegment, "WorkflowAskFirstSegment");

            var startModeGroup = new Border
            {
                Padding = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Children = { autoStartSegment, askFirstSegment },
                },
            };
            startModeGroup.Classes.Add("segment-group");

            var saveButton = Named(new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new LucideIcon { Kind = LucideIconKind.Save, Size = 12, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = "Save", VerticalAlignment = VerticalAlignment.Center },
                    },
                },
            }, "WorkflowSaveButton");
            saveButton.Classes.Add("accent");
            saveButton.Classes.Add("workflow-sm");
            saveButton.Bind(InputElement.IsEnabledProperty, new Binding("CanSave"));
            saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
            saveButton.Bind(ToolTip.TipProperty, new Binding("SaveTooltip"));
            ToolTip.SetShowOnDisabled(saveButton, true);
            saveButton.Bind(ToolTip.ServiceEnabledProperty, new Binding("HasSaveTooltip"));
            AutomationProperties.SetName(saveButton, "Save");
            AutomationProperties.SetAutomationId(saveButton, "WorkflowSaveButton");

            var headerActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Children = { viewModeGroup, backgroundGroup, startModeGroup, saveButton },
            };
            DockPanel.SetDock(headerActions, Dock.Right);

            // Header: breadcrumb, trigger tile, name, status and problems.
            var backButton = Named(new Button
            {
                Width = double.NaN,
                Padding = new Thickness(6, 0, 6, 0),
                Content = "‹ Automation",
            }, "WorkflowEditorBackButton");
            backButton.Classes.Add("icon-flat");
            backButton.Classes.Add("workflow-sm");
            AutomationProperties.SetAutomationId(backButton, "WorkflowEditorBackButton");
            ToolTip.SetTip(backButton, "Back to the workflow library");
            backButton.Bind(Button.CommandProperty, new Binding("BackCommand"));

            var separator = new TextBlock
            {
                Text = "/",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(separator, TextBlock.ForegroundProperty, "TextFaintBrush");

            var triggerGlyph = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            triggerGlyph.Bind(TextBlock.TextProperty, new Binding("Trigger.Glyph"));
            triggerGlyph.Bind(Visual.IsVisibleProperty, new Binding("Trigger.HasGlyph"));
            triggerGlyph.Bind(TextBlock.ForegroundProperty, new Binding("Trigger") { Converter = trigger });

            var triggerIcon = new LucideIcon { Size = 13 };
            triggerIcon.Bind(LucideIcon.KindProperty, new Binding("Trigger.Icon"));
            triggerIcon.Bind(Visual.IsVisibleProperty, new Binding("Trigger.HasIcon"));
            triggerIcon.Bind(LucideIcon.ForegroundProperty, new Binding("Trigger") { Converter = trigger });

            var triggerTile = Named(new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = radiusChip,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Panel { Children = { triggerGlyph, triggerIcon } },
            }, "WorkflowEditorTriggerTile");
            triggerTile.Bind(Border.BackgroundProperty, new Binding("Trigger") { Converter = trigger, ConverterParameter = "tile" });
            triggerTile.Bind(Border.BorderBrushProperty, new Binding("Trigger") { Converter = trigger, ConverterParameter = "tile-border" });

            var nameBox = Named(new TextBox { MinWidth = 90, MaxWidth = 320 }, "WorkflowEditorName");
            nameBox.Classes.Add("workflow-name");
            TrimOrderPanel.SetTrimOrder(nameBox, 1);
            TrimOrderPanel.SetFloor(nameBox, 90d);
            nameBox.Bind(TextBox.TextProperty, new Binding("NameDraft")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
            nameBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsNameReadOnly"));
            nameBox.Bind(ToolTip.TipProperty, new Binding("RenameTooltip"));
            AutomationProperties.SetName(nameBox, "Workflow name");
            AutomationProperties.SetAutomationId(nameBox, "WorkflowEditorName");

            var dirtyDot = new Ellipse
            {
                Width = 6,
                Height = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            dirtyDot.Bind(Visual.IsVisibleProperty, new Binding("IsDirty"));
            BindResource(dirtyDot, Shape.FillProperty, "WarningTextBrush");

            var statusText = Named(new TextBlock(), "WorkflowEditorStatusText");
            statusText.Classes.Add("workflow-status");
            statusText.BindClass("workflow-dirty", new Binding("IsDirty"), null!);
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));

            var statusChip = Named(new Border
            {
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { dirtyDot, statusText },
                },
            }, "WorkflowEditorStatusChip");
            statusChip.Classes.Add("workflow-chip");
            TrimOrderPanel.SetTrimOrder(statusChip, 3);
            TrimOrderPanel.SetFloor(statusChip, double.PositiveInfinity);

            var noProblemsText = new TextBlock
            {
                Text = "No problems.",
                Margin = new Thickness(9, 6, 9, 6),
                FontSize = 12,
            };
            noProblemsText.Bind(Visual.IsVisibleProperty, new Binding("!HasProblems"));
            BindResource(noProblemsText, TextBlock.ForegroundProperty, "TextMutedBrush");

            var issuesList = Named(new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<WorkflowProblemViewModel>((_, _) => BuildProblemRow()),
            }, "WorkflowIssuesList");
            issuesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Problems"));

            var issuesScroller = new ScrollViewer
            {
                MaxHeight = 360,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = issuesList,
            };
            issuesScroller.Bind(Visual.IsVisibleProperty, new Binding("HasProblems"));

            var issuesFlyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Content = new StackPanel
                {
                    Width = 340,
                    Spacing = 2,
                    Children = { noProblemsText, issuesScroller },
                },
            };
            issuesFlyout.FlyoutPresenterClasses.Add("menu");

            var issuesIcon = new LucideIcon { Size = 11, VerticalAlignment = VerticalAlignment.Center };
            issuesIcon.Bind(LucideIcon.KindProperty, new Binding("IssuesIcon"));
            issuesIcon.Bind(LucideIcon.ForegroundProperty, new Binding("IssuesTone") { Converter = tone });

            var issuesText = new TextBlock();
            issuesText.Bind(TextBlock.TextProperty, new Binding("IssuesText"));
            issuesText.Bind(TextBlock.ForegroundProperty, new Binding("IssuesTone") { Converter = tone, ConverterParameter = "tint-text" });

            var issuesChip = Named(new Button
            {
                Flyout = issuesFlyout,
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5,
                    Children = { issuesIcon, issuesText },
                },
            }, "WorkflowEditorIssuesChip");
            issuesChip.Classes.Add("workflow-chip");
            TrimOrderPanel.SetTrimOrder(issuesChip, 2);
            TrimOrderPanel.SetFloor(issuesChip, double.PositiveInfinity);
            issuesChip.Bind(AutomationProperties.NameProperty, new Binding("IssuesText"));
            AutomationProperties.SetAutomationId(issuesChip, "WorkflowEditorIssuesChip");

            var titleRow = new TrimOrderPanel
            {
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            titleRow.Children.Add(backButton);
            titleRow.Children.Add(separator);
            titleRow.Children.Add(triggerTile);
            titleRow.Children.Add(nameBox);
            titleRow.Children.Add(statusChip);
            titleRow.Children.Add(issuesChip);

            var header = Named(new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 9, 12, 9),
                Child = new DockPanel { Children = { headerActions, titleRow } },
            }, "WorkflowEditorHeader");
            Grid.SetRow(header, 0);
            BindResource(header, Border.BorderBrushProperty, "BorderBrush");

            // Banner shown when the workflow on disk and in the editor disagree.
            var bannerIcon = new LucideIcon { Size = 14, VerticalAlignment = VerticalAlignment.Center };
            bannerIcon.Bind(LucideIcon.KindProperty, new Binding("BannerIcon"));
            bannerIcon.Bind(LucideIcon.ForegroundProperty, new Binding("BannerTone") { Converter = tone });

            var bannerTitle = Named(new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            }, "WorkflowEditorBannerTitle");
            bannerTitle.Bind(TextBlock.TextProperty, new Binding("BannerTitle"));
            bannerTitle.Bind(TextBlock.ForegroundProperty, new Binding("BannerTone") { Converter = tone, ConverterParameter = "tint-text" });

            var bannerDetail = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
            };
            bannerDetail.Bind(TextBlock.TextProperty, new Binding("BannerDetail"));
            bannerDetail.Bind(Visual.IsVisibleProperty, new Binding("BannerDetail") { Converter = StringConverters.IsNotNullOrEmpty });
            BindResource(bannerDetail, TextBlock.ForegroundProperty, "TextMutedBrush");

            var bannerText = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { bannerTitle, bannerDetail },
            };
            Grid.SetColumn(bannerText, 1);

            Button BannerButton(string automationId, string visiblePath, string commandPath)
            {
                var button = new Button();
                button.Classes.Add("outline");
                button.Classes.Add("workflow-sm");
                button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
                AutomationProperties.SetAutomationId(button, automationId);
                button.Bind(Button.CommandProperty, new Binding(commandPath));
                return button;
            }

            var reloadButton = BannerButton("WorkflowBannerReload", "CanReload", "ReloadCommand");
            reloadButton.Content = "Reload";

            var openDiskTextButton = BannerButton("WorkflowBannerOpenDiskText", "CanOpenDiskText", "OpenDiskTextCommand");
            openDiskTextButton.Content = "Open disk text";

            var keepMineButton = BannerButton("WorkflowBannerKeepMine", "CanKeepMine", "KeepMineCommand");
            keepMineButton.Content = "Keep mine";
            ToolTip.SetTip(keepMineButton, "Your version replaces the one on disk when you save");

            var openLookAlikeButton = BannerButton("WorkflowBannerOpenLookAlike", "CanOpenLookAlike", "OpenLookAlikeCommand");
            openLookAlikeButton.Bind(ContentControl.ContentProperty, new Binding("OpenLookAlikeLabel"));

            var saveAgainButton = BannerButton("WorkflowBannerSaveAgain", "CanSaveAgain", "SaveAgainCommand");
            saveAgainButton.Content = "Save again";

            var closeButton = BannerButton("WorkflowBannerClose", "CanClose", "CloseCommand");
            closeButton.Classes.Insert(1, "danger-soft");
            closeButton.Content = "Close";
            ToolTip.SetTip(closeButton, "Close this workflow; edits not saved are dropped (Zensavex asks first)");

            var bannerActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { reloadButton, openDiskTextButton, keepMineButton, openLookAlikeButton, saveAgainButton, closeButton },
            };
            Grid.SetColumn(bannerActions, 2);

            var banner = Named(new Border
            {
                Padding = new Thickness(12, 7, 12, 7),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 9,
                    Children = { bannerIcon, bannerText, bannerActions },
                },
            }, "WorkflowEditorBanner");
            Grid.SetRow(banner, 1);
            banner.Bind(Visual.IsVisibleProperty, new Binding("ShowBanner"));
            banner.Bind(Border.BackgroundProperty, new Binding("BannerTone") { Converter = tone, ConverterParameter = "tint-bg" });
            banner.Bind(Border.BorderBrushProperty, new Binding("BannerTone") { Converter = tone, ConverterParameter = "tint-border" });

            // Body: canvas with palette and inspector, or the text editor.
            var palette = Named(new WorkflowPaletteView { Width = 236 }, "WorkflowPalette");
            DockPanel.SetDock(palette, Dock.Left);
            palette.Bind(StyledElement.DataContextProperty, new Binding("Palette"));

            var inspector = Named(new WorkflowInspectorView { Width = 344 }, "WorkflowInspector");
            DockPanel.SetDock(inspector, Dock.Right);
            inspector.Bind(StyledElement.DataContextProperty, new Binding("Inspector"));

            var surfacePresenter = Named(new Decorator(), "WorkflowSurfacePresenter");

            var canvasTab = Named(new Panel
            {
                Children = { new DockPanel { Children = { palette, inspector, surfacePresenter } } },
            }, "WorkflowCanvasTab");
            canvasTab.Bind(Visual.IsVisibleProperty, new Binding("IsCanvasShown"));
            BindResource(canvasTab, Panel.BackgroundProperty, "ChromeBackgroundBrush");

            var yamlView = Named(new WorkflowYamlView(), "WorkflowYaml");
            yamlView.Bind(StyledElement.DataContextProperty, new Binding("Yaml"));

            var yamlTab = Named(new Panel { Children = { yamlView } }, "WorkflowYamlTab");
            yamlTab.Bind(Visual.IsVisibleProperty, new Binding("IsYamlShown"));

            var body = Named(new Panel { Children = { canvasTab, yamlTab } }, "WorkflowEditorBody");
            Grid.SetRow(body, 2);

            var card = new Border
            {
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                    Children = { header, banner, body },
                },
            };
            card.Classes.Add("git-card");
            Content = card;

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }
    }
}
